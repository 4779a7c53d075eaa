/*
 * Immutable result of a check: a success flag plus a message, made through two factories.
 */
namespace LandeRia.Wpf
{
    public sealed record UserEditValidation(bool Success, string Message)
    {
        /// <summary>
        /// Success always carries an empty message.
        /// </summary>
        public static UserEditValidation Ok()
            => new(true, "");

        public static UserEditValidation Fail(string message)
            => new(false, message);
    }
}
