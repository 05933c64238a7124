// Stand-in for the CyveTor client's shared helpers (Oblatix.CyveTor.Shared.*): file access with
// retries, the application log (written to standard error), dictionary helpers and the parsing of
// tag combinations, colours, the clock, work on the thread pool, XML and JSON serialization, the handler of failed tasks; and Microsoft.Bcl.Async's TaskEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class IOHelper
    {
        private const int Attempts = 5;

        /// <summary>Runs the action, again after a short pause while it fails with an I/O error.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException)
                {
                    if (attempt == Attempts)
                    {
                        throw;
                    }
                    Thread.Sleep(50 * attempt);
                }
            }
        }
    }
}

namespace Oblatix.CyveTor.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("ERROR " + exception);
        }

        public static void WriteError(string format, params object[] args)
        {
            Console.Error.WriteLine("ERROR " + string.Format(format, args));
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Console.Error.WriteLine("INFO " + string.Format(format, args));
        }
    }
}

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(state => action());
        }
    }

    public static class ColorHelper
    {
        /// <summary>A colour as the entities keep it: 0xRRGGBB.</summary>
        public static int RgbValuesToColor(int r, int g, int b)
        {
            return (r << 16) | (g << 8) | b;
        }
    }

    public static class Clock
    {
        public static DateTime Now()
        {
            return DateTime.Now;
        }
    }
}

namespace Oblatix.CyveTor.Shared.Tags.TagsParser
{
    public static class LineParser
    {
        /// <summary>One tag combination a line, its tags separated by commas and trimmed, each once (ignoring case);
        /// blank lines are skipped; a line with an empty tag is malformed.</summary>
        public static IEnumerable<string> ParseTagCombinationLists(string text)
        {
            var combinations = new List<string>();
            var lines = (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (var i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0)
                {
                    continue;
                }
                var tags = lines[i].Split(',').Select(t => t.Trim()).ToArray();
                if (tags.Any(t => t.Length == 0))
                {
                    throw new FormatException(string.Format("Line {0} has an empty tag: {1}", i + 1, lines[i]));
                }
                combinations.Add(string.Join(",", tags.Distinct(StringComparer.OrdinalIgnoreCase)));
            }
            return combinations;
        }
    }
}

namespace Oblatix.CyveTor.Shared.Tags
{
    public static class TagCombinations
    {
        /// <summary>Each tag in the casing of its first use, and each combination once.</summary>
        public static IEnumerable<string> GetDistinctAndSingleCaseTagCombinations(IEnumerable<string> tagCombinations)
        {
            var casing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return tagCombinations
                .Select(c => string.Join(",", c.Split(',').Select(t => casing.ContainsKey(t) ? casing[t] : casing[t] = t)))
                .Distinct()
                .ToList();
        }

        /// <summary>The combinations meant for the user or the user's teams; the stand-in's combinations are meant for everyone.</summary>
        public static IEnumerable<string> GetForTeamOrUser(IEnumerable<string> tagCombinations, string userName, HashSet<string> teams)
        {
            return tagCombinations;
        }
    }
}

namespace Oblatix.CyveTor.Common.Plugins.Timelines.Tags
{
    public static class TagUtil
    {
        /// <summary>The tags of a combination: separated by commas, trimmed, each once in the casing of its first use.</summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            return tagCombination.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}

namespace System.Threading.Tasks
{
    /// <summary>Replacement for Microsoft.Bcl.Async's TaskEx.</summary>
    public static class TaskEx
    {
        public static Task<TResult> FromResult<TResult>(TResult result)
        {
            return Task.FromResult(result);
        }
    }
}

namespace Oblatix.CyveTor.Shared
{
    public static class AsyncExceptionHandler
    {
        /// <summary>Logs the exception of a task; the caller decides whether it goes on.</summary>
        public static void Handle(Exception exception)
        {
            Logging.ApplicationLog.WriteError(exception);
        }
    }
}

namespace Oblatix.CyveTor.Shared.Xml
{
    public class MemoryXmlSerializer<T>
    {
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

        public T Deserialize(string xml)
        {
            return (T)_serializer.Deserialize(new StringReader(xml));
        }
    }
}

namespace Oblatix.CyveTor.Shared.Json
{
    public static class JsonSettings
    {
        private static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public static JsonSerializerSettings Default
        {
            get { return DefaultSettings; }
        }
    }
}

namespace Oblatix.CyveTor.Shared
{
    public static class DictionaryExtensions
    {
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
            {
                dictionary[item.Key] = item.Value;
            }
        }
    }
}
