using System.Threading;
using System.Threading.Tasks;

namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// A message the user answers. Complete stores the first answer and completes Task with this
    /// model; later calls are ignored. IsConfirmed is true for Ok and Yes.
    /// </summary>
    public class ConfirmableUserMessageModel : UserMessageModel
    {
        private readonly TaskCompletionSource<ConfirmableUserMessageModel> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private int _completed;

        public UserMessageConfirmedResult Result { get; private set; }

        public bool IsConfirmed => Result == UserMessageConfirmedResult.Ok || Result == UserMessageConfirmedResult.Yes;

        public Task<ConfirmableUserMessageModel> Task => _completion.Task;

        public void Complete(UserMessageConfirmedResult result)
        {
            if (Interlocked.Exchange(ref _completed, 1) == 1)
            {
                return;
            }

            Result = result;
            _completion.TrySetResult(this);
        }
    }
}
