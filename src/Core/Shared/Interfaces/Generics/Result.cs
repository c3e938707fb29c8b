namespace Core.Shared.Interfaces.Generics
{
    /// <summary>
    /// Outcome of an operation: Succeeded, or failed with a Message.
    /// </summary>
    public class Result
    {
        public bool Succeeded { get; }
        public string Message { get; }

        private Result(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message;
        }

        public static Result OK() => new(true, string.Empty);

        public static Result<T> OK<T>(T value) => new(value, true, string.Empty);

        public static Result Failed(string message) => new(false, message);
    }
}
