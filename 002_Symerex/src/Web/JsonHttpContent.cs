/*
 * Sends an arbitrary object as a JSON HTTP request body. The constructor fixes the media type,
 * charset and serializer; SerializeToStreamAsync runs only when the body is written. It serializes
 * into an in-memory buffer, copies that buffer to the outgoing stream, and records the byte count
 * if that stream can seek. TryComputeLength reports no length until such a write has recorded one.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Symerex.Web
{
    public class JsonHttpContent : HttpContent
    {
        private readonly object content;
        private readonly Encoding encoding;
        /// <summary>
        /// Stays -1 until a write to a seekable stream stores the number of bytes written.
        /// </summary>
        private long length;
        private readonly JsonSerializer serializer;
        private readonly JsonSerializerSettings settings;

        /// <summary>
        /// Default settings: camelCase property names, ISO dates, nulls and default values left out
        /// when writing, unknown JSON members ignored when reading.
        /// </summary>
        internal static readonly JsonSerializerSettings SymerexJsonSettings = new JsonSerializerSettings()
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateParseHandling = DateParseHandling.DateTime,
            DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };

        public JsonHttpContent(object content)
            : this(content, utf8NoBom, SymerexJsonSettings)
        {
        }

        public JsonHttpContent(object content, Encoding encoding, JsonSerializerSettings settings)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            if (encoding == null)
            {
                throw new ArgumentNullException(nameof(encoding));
            }

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            this.length = -1;
            // The charset comes from the encoding, so UTF-8 gives "application/json;
            // charset=utf-8".
            this.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = encoding.WebName
            };
            this.content = content;
            this.encoding = encoding;
            this.settings = settings;
            this.serializer = JsonSerializer.CreateDefault(settings);
        }

        protected async override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            using (SynchronizationContextBlock.GoToDefaultContext())
            {
                // The whole document is built in memory first and only then copied to the target.
                using (var ms = new MemoryStream(1024))
                using (var sw = new StreamWriter(ms, this.encoding, 1024, leaveOpen: true))
                using (var jtw = new JsonTextWriter(sw))
                {
                    await Task.Run(() => this.serializer.Serialize(jtw, this.content));
                    // Without the flush, bytes still in the writer's buffer would not reach the
                    // memory stream.
                    await sw.FlushAsync();

                    var positionBeforeWrite = 0L;
                    if (stream.CanSeek)
                        positionBeforeWrite = stream.Position;

                    await ms.CopyToFromBeginningAsync(stream);

                    // Example: position 10 before the copy and 52 after gives a length of 42.
                    if (stream.CanSeek)
                        this.length = stream.Position - positionBeforeWrite;
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = this.length;
            return length != -1;
        }

        /// <summary>
        /// A UTF-8 byte order mark would put extra bytes in front of the JSON text.
        /// </summary>
        private static readonly Encoding utf8NoBom = new UTF8Encoding(false);
    }
}
