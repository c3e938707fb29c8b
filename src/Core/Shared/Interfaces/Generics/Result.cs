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

    /// <summary>
    /// Outcome of an operation that yields a Value. A plain Result converts to it, so a failure
    /// can be returned where a value is expected.
    /// </summary>
    public class Result<T>
    {
        public bool Succeeded { get; }
        public string Message { get; }
        public T Value { get; }

        internal Result(T value, bool succeeded, string message)
        {
            Value = value;
            Succeeded = succeeded;
            Message = message;
        }

        public Result<T> WithMessage(string message) => new(Value, Succeeded, message);

        public static implicit operator Result<T>(Result result) => new(default, result.Succeeded, result.Message);
    }
}
