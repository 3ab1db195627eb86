/*
 * Three levels for messages to the user: normal, success and error.
 */
namespace Symerex.Desktop.Model {

    public enum UserMessageLevel {
        Normal,
        Success,
        Error,
    }

}
