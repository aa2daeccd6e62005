namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }

        public string Password { get; }

        public override string ToString()
        {
            return $"Username: {Username}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
        }
    }
}
