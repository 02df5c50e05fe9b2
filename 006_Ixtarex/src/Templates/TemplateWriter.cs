using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Templates
{
    /// <summary>
    /// Writes a template as the JSON text of a template file.
    /// </summary>
    public class TemplateWriter : IDisposable
    {
        readonly TextWriter writer;

        public TemplateWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        public static TemplateWriter FromFile(string fileName)
        {
            return new TemplateWriter(new StreamWriter(fileName, false, new UTF8Encoding(false)));
        }

        /// <summary>
        /// Writes the template; the listed layers are named in it, to be read from the layer files
        /// beside it when it is loaded.
        /// </summary>
        public void WriteDefaultTemplate(TObject template, IEnumerable<string> layers)
        {
            var json = (JObject)TemplateFormat.ToJson(template);
            if (layers != null && layers.Any())
                json.AddFirst(new JProperty("$layers", new JArray(layers)));
            using (var jsonWriter = new JsonTextWriter(writer) { Formatting = Formatting.Indented, CloseOutput = false })
                json.WriteTo(jsonWriter);
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
