using System.Threading.Tasks;

namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// A message the user answers. Complete stores the answer and completes Task with this model;
    /// a later call stores its answer, and Task stays completed. IsConfirmed is true for Ok and Yes.
    /// </summary>
    public class ConfirmableUserMessageModel : UserMessageModel
    {
        private TaskCompletionSource<ConfirmableUserMessageModel> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public UserMessageConfirmedResult Result { get; private set; }

        public bool IsConfirmed => Result == UserMessageConfirmedResult.Ok || Result == UserMessageConfirmedResult.Yes;

        public Task<ConfirmableUserMessageModel> Task => Completion.Task;

        public void Complete(UserMessageConfirmedResult result)
        {
            Result = result;
            Completion.TrySetResult(this);
        }
    }
}
