/*
 * Translates the program's messages into the language that the setting "Language" names. Chinese
 * ("zh"), the language the messages are written in, is the default and gives the text back; any
 * other language reads its translations from Language.<name>.json beside the settings, and a text
 * without a translation stays as it is.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TorveLix.Core.Extensions.AutofacManager;

namespace TorveLix.Core.UserManager
{
    public static class LanguageContainer
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Languages = new();

        public static string Translator(string text)
        {
            var language = AutofacContainerModule.GetService<IConfiguration>()["Language"];
            if (string.IsNullOrEmpty(language) || language == "zh")
                return text;

            var contentRoot = AutofacContainerModule.GetService<IWebHostEnvironment>().ContentRootPath;
            var translations = Languages.GetOrAdd(Path.Combine(contentRoot, $"Language.{language}.json"), path =>
                File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                    : new());
            return translations.TryGetValue(text, out var translated) ? translated : text;
        }
    }
}
