using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// A request for a text from the user. Complete stores the first answer (Confirmed and
    /// InputValue) and completes Task with this model; later calls are ignored.
    /// </summary>
    public class InputUserMessageModel : UserMessageModel
    {
        private readonly TaskCompletionSource<InputUserMessageModel> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private int _completed;

        public string InputLabel { get; set; }
        public string InputDefaultValue { get; set; }
        public IList<string> LastUsedValues { get; set; }

        public bool Confirmed { get; private set; }
        public string InputValue { get; private set; }

        public Task<InputUserMessageModel> Task => _completion.Task;

        public void Complete(bool confirmed, string inputValue)
        {
            if (Interlocked.Exchange(ref _completed, 1) == 1)
            {
                return;
            }

            Confirmed = confirmed;
            InputValue = inputValue;
            _completion.TrySetResult(this);
        }
    }
}
