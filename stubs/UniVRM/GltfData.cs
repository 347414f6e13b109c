// glTF/VRM インポーターの代役: GLB を検査して JSON チャンクと SharpGLTF のモデルに読む
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;
using SharpGLTF.Validation;
using UnityEngine;

namespace UniGLTF
{
    /// <summary>Reads a GLB; a bad header or chunk layout throws.</summary>
    public class GlbLowLevelParser
    {
        private const uint GlbMagic = 0x46546C67;   // "glTF"
        private const uint JsonChunk = 0x4E4F534A;  // "JSON"

        private readonly string _name;
        private readonly byte[] _bytes;

        public GlbLowLevelParser(string name, byte[] bytes)
        {
            _name = name;
            _bytes = bytes;
        }

        public GltfData Parse()
        {
            if (_bytes == null || _bytes.Length < 20) throw new FormatException("GLB too short");
            if (BitConverter.ToUInt32(_bytes, 0) != GlbMagic) throw new FormatException("not a GLB (bad magic)");
            if (BitConverter.ToUInt32(_bytes, 4) != 2) throw new FormatException("unsupported glTF version");
            long total = BitConverter.ToUInt32(_bytes, 8);
            long jsonLength = BitConverter.ToUInt32(_bytes, 12);
            if (total > _bytes.Length || 20 + jsonLength > total) throw new FormatException("GLB length mismatch");
            if (BitConverter.ToUInt32(_bytes, 16) != JsonChunk) throw new FormatException("first GLB chunk is not JSON");

            // The JSON chunk is kept for the extensions (VRM, VRMC_vrm); SharpGLTF reads the rest.
            var json = JsonDocument.Parse(new ReadOnlyMemory<byte>(_bytes, 20, (int)jsonLength));
            try
            {
                ModelRoot model;
                try
                {
                    model = ModelRoot.ParseGLB(new ArraySegment<byte>(_bytes, 0, (int)total), Settings(ValidationMode.TryFix));
                }
                catch (ModelException ex)
                {
                    // Exporters often break a rule that does not matter for display; read it unchecked.
                    var why = ex.Message.Split(new[] { "Model generated" }, StringSplitOptions.None)[0];
                    Debug.LogWarning($"[GLB] {_name}: {why} (read without validation)");
                    model = ModelRoot.ParseGLB(new ArraySegment<byte>(_bytes, 0, (int)total), Settings(ValidationMode.Skip));
                }
                return new GltfData(_name, json, model);
            }
            catch
            {
                json.Dispose();
                throw;
            }
        }

        private static ReadSettings Settings(ValidationMode mode)
        {
            return new ReadSettings { Validation = mode, JsonPreprocessor = StripExtensions };
        }

        /// <summary>
        /// SharpGLTF refuses extensions it does not know or that are not declared, so it is given
        /// core glTF only; the VRM extensions are read from the original JSON chunk instead.
        /// </summary>
        private static string StripExtensions(string json)
        {
            if (!json.Contains("\"extensions")) return json;
            var root = JsonNode.Parse(json);
            Strip(root);
            return root.ToJsonString();
        }

        private static void Strip(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                obj.Remove("extensions");
                obj.Remove("extensionsUsed");
                obj.Remove("extensionsRequired");
                foreach (var kv in obj) if (kv.Key != "extras") Strip(kv.Value);
            }
            else if (node is JsonArray arr)
            {
                foreach (var item in arr) Strip(item);
            }
        }
    }

    /// <summary>A parsed GLB: its JSON chunk and the SharpGLTF model.</summary>
    public class GltfData : IDisposable
    {
        private JsonDocument _json;

        internal GltfData(string name, JsonDocument json, ModelRoot model)
        {
            Name = name;
            _json = json;
            Model = model;
        }

        public string Name { get; }

        internal ModelRoot Model { get; }

        /// <summary>The root of the GLB's JSON chunk.</summary>
        internal JsonElement Json => _json.RootElement;

        /// <summary>Top-level extension by name, or null when absent.</summary>
        internal JsonElement? GetExtension(string name)
        {
            if (Json.TryGetProperty("extensions", out var ext) && ext.ValueKind == JsonValueKind.Object
                && ext.TryGetProperty(name, out var value))
            {
                return value;
            }
            return null;
        }

        public void Dispose()
        {
            _json?.Dispose();
            _json = null;
        }
    }
}
