namespace PineCone.Services.Controllers
{
    /// <summary>
    /// Error body of a failed call; Message carries what went wrong.
    /// </summary>
    public class ErrorMessage<T>
    {
        public ErrorMessage(T message)
        {
            Message = message;
        }

        public T Message { get; set; }
    }
}
