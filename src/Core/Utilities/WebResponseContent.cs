/*
 * The result of a call: status, message and data. OK translates its message; Error translates its
 * message only when asked, as a message that is already translated or holds a name must stay.
 */
using TorveLix.Core.UserManager;

namespace TorveLix.Core.Utilities
{
    public class WebResponseContent
    {
        public bool Status { get; set; }

        public string? Message { get; set; }

        public object? Data { get; set; }

        public WebResponseContent OK(string message)
        {
            Status = true;
            Message = LanguageContainer.Translator(message);
            return this;
        }

        public WebResponseContent Error(string message, bool translate)
        {
            Status = false;
            Message = translate ? LanguageContainer.Translator(message) : message;
            return this;
        }
    }
}
