namespace Windows.Shared.SettingsManagement
{
    /// <summary>
    /// A value under HKEY_LOCAL_MACHINE.
    /// </summary>
    public class RegistryQuery
    {
        public string Key { get; }
        public string Name { get; }

        public RegistryQuery(string key, string name)
        {
            Key = key;
            Name = name;
        }

        public override string ToString() => $@"HKLM\{Key}\{Name}";
    }
}
