/*
 * Pairs an error text with a numeric code, zero by default, and lets callers test whether any
 * message is present.
 */
namespace Shared.Client.Logic.Components.Ui.Types {
    public class ErrorMessage {
        public ErrorMessage(string message, int code = 0) {
            Message = message;
            Code = code;
        }

        public string Message { get; }
        public int Code { get; }

        public override string ToString() {
            return string.IsNullOrEmpty(Message) ? "" : Message;
        }
    }
    
    public static class ErrorMessageExtensions {
        public static bool HasError(this ErrorMessage errorMessage)
        {
            // A null ErrorMessage and one with empty text both count as no error.
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }
    }
}
