namespace Core.Shared.Interfaces.Generics
{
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
