namespace RenbeLor.KioskApp.Models
{
    public class OperationResult<T>
    {
        private OperationResult(OperationResultTypes resultType, T value)
        {
            ResultType = resultType;
            Value = value;
        }

        public OperationResultTypes ResultType { get; }

        public T Value { get; }

        public static OperationResult<T> Success(T value) => new OperationResult<T>(OperationResultTypes.Success, value);

        public static OperationResult<T> Fail(T value) => new OperationResult<T>(OperationResultTypes.Fail, value);
    }
}
