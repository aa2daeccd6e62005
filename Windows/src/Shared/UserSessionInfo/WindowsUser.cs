namespace Windows.Shared.UserSessionInfo
{
    public class WindowsUser
    {
        public string Name { get; }
        public string Domain { get; }

        public WindowsUser(string name, string domain)
        {
            Name = name;
            Domain = domain;
        }

        public string CreateUserString()
        {
            return CreateUserString(Name, Domain);
        }

        /// <summary>
        /// 'domain\username' in lower case, as Windows compares account names case-insensitively.
        /// </summary>
        public static string CreateUserString(string username, string domain)
        {
            return $@"{domain}\{username}".ToLowerInvariant();
        }
    }
}
