using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Types {
    public class ErrorMessage {
        public ErrorMessage(string message = "") => Message = message;

        public string Message { get; }

        /// <summary>
        /// A null instance or a null or empty message both count as no error.
        /// </summary>
        public static bool HasError(ErrorMessage errorMessage) => !string.IsNullOrEmpty(errorMessage?.Message);

        /// <summary>
        /// A null array throws from ToList.
        /// </summary>
        public static List<ErrorMessage> CreateErrorMessagesList(params ErrorMessage[] errorMessages) =>
            CreateErrorMessagesList(errorMessages.ToList());

        /// <summary>
        /// Drops entries without an error. A null list returns null.
        /// </summary>
        public static List<ErrorMessage> CreateErrorMessagesList(List<ErrorMessage> errors) =>
            errors?.Where(HasError).ToList();
        
        public override string ToString() {
            if (!string.IsNullOrEmpty(Message)) {
                return $"{Message}";
            }
            return "";
        }
    }
}
