namespace Module
{
    public static class SettingFile
    {
        public const string Name = "setting.json";

        // The persistent copy first, else the streaming one; null without either.
        public static string GetString()
        {
            var path = Path.Persistent + Name;
            if (!System.IO.File.Exists(path)) path = Path.Streaming + Name;
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
        }
    }
}
