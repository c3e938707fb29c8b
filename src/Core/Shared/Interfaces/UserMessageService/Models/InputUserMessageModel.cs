using System.Collections.Generic;
using System.Threading.Tasks;

namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// A request for a text from the user. Complete stores the answer (Confirmed and InputValue)
    /// and completes Task with this model; a later call stores its answer, and Task stays completed.
    /// </summary>
    public class InputUserMessageModel : UserMessageModel
    {
        private TaskCompletionSource<InputUserMessageModel> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string InputLabel { get; set; }
        public string InputDefaultValue { get; set; }
        public IList<string> LastUsedValues { get; set; }

        public bool Confirmed { get; private set; }
        public string InputValue { get; private set; }

        public Task<InputUserMessageModel> Task => Completion.Task;

        public void Complete(bool confirmed, string inputValue)
        {
            Confirmed = confirmed;
            InputValue = inputValue;
            Completion.TrySetResult(this);
        }
    }
}
