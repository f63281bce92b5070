/*
 * Immutable outcome of one sign-in registration attempt, with a label text derived from whether it
 * registered and from any error message.
 */
namespace NetworkDriveMapper.Autostart
{
    internal sealed class SignInResult
    {
        internal const string RegisteredLabel = "Sign-in start: registered";
        internal const string NotRegisteredLabel = "Sign-in start: not registered";

        internal SignInResult(bool registered, string method, string error)
        {
            Registered = registered;
            Method = method;
            // A null error becomes empty so LabelText can test its Length without a null check.
            Error = error ?? "";
        }

        internal bool Registered { get; }
        internal string Method { get; }
        internal string Error { get; }

        internal string LabelText
        {
            get
            {
                if (Registered)
                {
                    return RegisteredLabel;
                }

                // On failure the error is appended after a period and a space, for example
                // "Sign-in start: not registered. Access is denied."
                if (Error.Length == 0)
                {
                    return NotRegisteredLabel;
                }

                return NotRegisteredLabel + ". " + Error;
            }
        }
    }
}
