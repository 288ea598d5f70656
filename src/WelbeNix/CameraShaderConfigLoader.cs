/*
 * Reads an XML file of Shader elements into a dictionary keyed by id, keeping only entries whose
 * active attribute parses as true and that give both a bundle path and a material name. Accepted
 * ids are also appended, in document order, to a shared static list that each call clears first,
 * so the list and the returned dictionary describe the same load.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;
using UnityEngine;

namespace WelbeNix
{
    public static class CameraShaderConfigLoader
    {
        /// <summary>
        /// Shared across calls and rewritten by every LoadConfig; it keeps ids in the order they
        /// were accepted, which the dictionary does not promise.
        /// </summary>
        public static List<string> ShaderIdsOrdered = new List<string>();
        public static Dictionary<string, CameraShaderConfig> LoadConfig(string configPath)
        {
            var shaders = new Dictionary<string, CameraShaderConfig>();
            ShaderIdsOrdered.Clear();
            // A missing file gives an empty dictionary and an empty id list instead of an
            // exception; a malformed file still throws from Load.
            if (!File.Exists(configPath))
            {
                Debug.LogError($"[CameraShaderConfigLoader] Config file not found: {configPath}");
                return shaders;
            }
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(configPath);
            // "//Shader" matches Shader elements at any depth, not only direct children of the
            // root.
            XmlNodeList nodes = doc.SelectNodes("//Shader");
            if (nodes == null)
                return shaders;
            foreach (XmlNode node in nodes)
            {
                string id = node.Attributes?["id"]?.Value;
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                string activeStr = node.Attributes["active"]?.Value;
                bool active;
                // A missing or unparseable active value counts as inactive, so an entry is kept
                // only when it reads true in any letter case, such as "True".
                if (!bool.TryParse(activeStr, out active) || !active)
                {
                    continue;
                }
                // Read MaterialName and BundlePath from XML
                string bundlePath = node.Attributes["BundlePath"]?.Value;
                string materialName = node.Attributes["MaterialName"]?.Value;
                if (string.IsNullOrEmpty(bundlePath) || string.IsNullOrEmpty(materialName))
                {
                    Debug.LogWarning($"[CameraShaderConfigLoader] Shader '{id}' is active but missing BundlePath or MaterialName, skipping.");
                    continue;
                }
                // The first accepted entry for an id wins; later ones are only logged.
                if (shaders.ContainsKey(id))
                {
                    Debug.LogWarning($"[CameraShaderConfigLoader] Duplicate shader id '{id}', skipping.");
                    continue;
                }
                shaders.Add(id, new CameraShaderConfig
                {
                    id = id,
                    BundlePath = bundlePath,
                    MaterialName = materialName,
                    active = true
                });
                CameraShaderConfigLoader.ShaderIdsOrdered.Add(id);
            }
            return shaders;
        }
    }
}
