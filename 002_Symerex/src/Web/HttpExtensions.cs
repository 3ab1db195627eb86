/*
 * Extension methods that deserialize a JSON HTTP body with Json.NET, starting from a pending
 * response task, a response, or raw content. Each receiver has overloads that fill in the shared
 * default settings and UTF-8, then forward to its three-argument form. The task form awaits and
 * disposes the response, the response form checks the status and disposes the content, and the
 * content form streams the body into the serializer. Each await uses ConfigureAwait(false), so
 * continuations do not go back to the caller's synchronization context.
 */
#region

using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;

#endregion

namespace Symerex.Web
{
    [PublicAPI]
    public static class HttpExtensions
    {
        /// <summary>
        /// A single settings object holding plain Json.NET defaults, reused by every overload that
        /// takes no settings.
        /// </summary>
        private static readonly JsonSerializerSettings defaultSettings = new JsonSerializerSettings();

        public static Task<T> ReadAsJson<T>([NotNull] this HttpResponseMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            // Both missing arguments are filled in at once: the default settings here, then UTF-8
            // in the two-argument overload.
            return ReadAsJson<T>(message, defaultSettings);
        }

        public static Task<T> ReadAsJson<T>(
            [NotNull] this HttpResponseMessage message,
            [NotNull] JsonSerializerSettings settings)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            return ReadAsJson<T>(message, settings, Encoding.UTF8);
        }


        public static async Task<T> ReadAsJson<T>(
            [NotNull] this HttpResponseMessage message,
            [NotNull] JsonSerializerSettings settings,
            [NotNull] Encoding encoding)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (encoding == null) throw new ArgumentNullException(nameof(encoding));

            // EnsureSuccessStatusCode throws before any body is read, so a 404 error page raises
            // HttpRequestException rather than a JSON parse error. The content is disposed after
            // deserialization, whether it succeeds or fails.
            using (HttpContent content = message.EnsureSuccessStatusCode().Content)
            {
                return await content.ReadAsJson<T>(settings, encoding).ConfigureAwait(false);
            }
        }

        public static Task<T> ReadAsJson<T>([NotNull] this Task<HttpResponseMessage> messageTask)
        {
            if (messageTask == null) throw new ArgumentNullException(nameof(messageTask));
            return ReadAsJson<T>(messageTask, defaultSettings);
        }

        public static Task<T> ReadAsJson<T>(
            [NotNull] this Task<HttpResponseMessage> messageTask,
            [NotNull] JsonSerializerSettings settings)
        {
            if (messageTask == null) throw new ArgumentNullException(nameof(messageTask));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            return ReadAsJson<T>(messageTask, settings, Encoding.UTF8);
        }

        public static async Task<T> ReadAsJson<T>(
            [NotNull] this Task<HttpResponseMessage> messageTask,
            [NotNull] JsonSerializerSettings settings,
            [NotNull] Encoding encoding)
        {
            if (messageTask == null) throw new ArgumentNullException(nameof(messageTask));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (encoding == null) throw new ArgumentNullException(nameof(encoding));

            // The response is disposed even when the status check or parsing throws, so a caller
            // using the task form must not touch the response afterwards.
            using (HttpResponseMessage message = await messageTask.ConfigureAwait(false))
            {
                return await message.ReadAsJson<T>(settings, encoding).ConfigureAwait(false);
            }
        }

        public static Task<T> ReadAsJson<T>([NotNull] this HttpContent content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            return ReadAsJson<T>(content, defaultSettings);
        }

        public static Task<T> ReadAsJson<T>(
            [NotNull] this HttpContent content,
            [NotNull] JsonSerializerSettings settings)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            return ReadAsJson<T>(content, settings, Encoding.UTF8);
        }

        public static async Task<T> ReadAsJson<T>(
            [NotNull] this HttpContent content,
            [NotNull] JsonSerializerSettings settings,
            [NotNull] Encoding encoding)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (encoding == null) throw new ArgumentNullException(nameof(encoding));

            // The stream is read on demand rather than buffered into a string first, so large
            // bodies are parsed incrementally.
            System.IO.Stream stream = await content.ReadAsStreamAsync().ConfigureAwait(false);
            // The arguments are detectEncodingFromByteOrderMarks true, which lets a byte order
            // mark override the given encoding, a 4096-byte buffer, and leaveOpen true, which
            // leaves closing the stream to the content's disposal.
            using (var streamReader = new System.IO.StreamReader(stream, encoding, true, 4096, true))
            using (var jsonReader = new JsonTextReader(streamReader))
            {
                // CreateDefault applies these settings on top of JsonConvert.DefaultSettings if a
                // global default has been set.
                return JsonSerializer.CreateDefault(settings).Deserialize<T>(jsonReader);
            }
        }
    }
}
