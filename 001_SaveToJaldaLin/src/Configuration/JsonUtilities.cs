/*
 * Converts the old XML configuration file into the JSON settings file, and reads and writes that
 * JSON file with Json.NET. ConvertXmlConfigToJsonConfig reshapes the loaded XML in place through a
 * fixed sequence of XPath-driven edits: it drops clear elements, rewrites Site and Folder
 * attributes, flattens the Sites and UploadFolders wrappers and renames elements. It then hands
 * the Settings element to SaveSettingsObject, which turns it into JSON in memory, strips the XML
 * prefixes from property names, reads it back as Settings and writes it out through
 * SerializeJsonObject. Each private helper acts on every node its XPath query matches and does
 * nothing when there is no match.
 */
using Newtonsoft.Json;
using SaveToJaldaLin.Configuration.PersistenceElements;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace SaveToJaldaLin.Configuration
{
    internal static class JsonUtilities
    {
        #region data (XPath queries, node names, attribue names, etc...)
        private const string XPathForClearNode = "//clear";

        private const string XPathForJsonRoot = "/configuration/Settings";

        private const string XPathForPasswordNode = "/configuration/Settings/Sites/Site";

        private const string XPathForFolderNode = "/configuration/Settings/Sites/Site/UploadFolders/Folder";

        private const string XPathForSiteNode = "/configuration/Settings/Sites/Site";

        private const string XPathSubQueryForUploadFoldersNode = "./UploadFolders";

        private const string XPathForAllUploadFoldersNode = "//UploadFolders";

        private const string XPathForSettingsNode = "/configuration/Settings";

        private const string XPathSubQueryForSiteNode = "./Sites";

        private const string XPathForAllSiteNode = "//Sites";

        private const string XPathToNewFolderNode = "/configuration/Settings/Site/Folder";

        private const string XPathToNewSiteNode = "/configuration/Settings/Site";

        private const string SiteNodeName = "Sites";

        private const string UploadFolderNodeName = "UploadFolders";

        private const string PasswordAttributeName = "Password";

        private const string TokenAttributeName = "Token";

        private const string SecretAttributeName = "Secret";

        private const string UploadDestinationAttributeName = "UploadDestination";

        private const string DocumentStateHintAttributeName = "DocumentStateHint";

        private const string DocumentStateIdAttributeName = "DocumentStateId";

        /// <summary>
        /// The old ClientId is placed into this format, so a ClientId "abc" becomes the host name
        /// "abc.jaldalin.com".
        /// </summary>
        private const string HostNameUpdate = "{0}.jaldalin.com";

        private const string ClientIdAttributeName = "ClientId";

        #endregion

        /// <summary>
        /// Deserializes an object using the JSON file serializer
        /// </summary>
        public static T DeserializeJsonFile<T>(string jsonFilePath)
        {
            // The default serializer settings are used, so the file's property names and shape
            // must match T directly.
            var jsonSerializer = new JsonSerializer();
            using (var file = File.OpenRead(jsonFilePath))
            using (TextReader reader = new StreamReader(file))
            using (JsonReader jsonReader = new JsonTextReader(reader))
                return jsonSerializer.Deserialize<T>(jsonReader);
        }

        /// <summary>
        /// Serializes an object to a JSON file using the JSON file serializer
        /// </summary>
        public static void SerializeJsonObject<T>(string jsonFilePath, T jsonObject)
        {

            var jsonSerializer = new JsonSerializer { Formatting = Newtonsoft.Json.Formatting.Indented };
            // This StreamWriter constructor creates the file or truncates an existing one, so the
            // previous contents are fully replaced.
            using (var sw = new StreamWriter(jsonFilePath))
            using (JsonWriter jsonWriter = new JsonTextWriter(sw))
                jsonSerializer.Serialize(jsonWriter, jsonObject);
        }

        /// <summary>
        /// Converts an object from the XML Web.config format to our JSON config file
        /// </summary>
        public static Settings ConvertXmlConfigToJsonConfig(string xmlConfigFilePath, string jsonConfigFilePath)
        {
            var xmlDocument = new XmlDocument { XmlResolver = null };
            xmlDocument.Load(xmlConfigFilePath);
            var rootNode = xmlDocument.DocumentElement;
            // Without a root element, the default Settings is returned and no JSON or .xml file is
            // written.
            if (rootNode == null) return new Settings();
            RemoveUnusedNodes(rootNode, XPathForClearNode);

            // The old layout is Settings/Sites/Site/UploadFolders/Folder, so the attribute edits
            // run first, while these original paths still match.
            UpdateAttributesValue(rootNode, XPathForSiteNode, ClientIdAttributeName, HostNameUpdate);
            RemoveUnusedAttributes(rootNode, XPathForSiteNode, PasswordAttributeName);
            // Token and Secret start out empty on every Site, and Password is dropped, so
            // converted sites carry no stored credential.
            AddAttributesToNode(rootNode, XPathForSiteNode, TokenAttributeName);
            AddAttributesToNode(rootNode, XPathForSiteNode, SecretAttributeName);

            // Each Folder gets DocumentStateHint: for example, UploadDestination="X" becomes
            // DocumentStateHint="X", and a Folder without UploadDestination gets
            // DocumentStateHint="".
            RenameAttributeOnNode(rootNode, XPathForFolderNode, UploadDestinationAttributeName,
                DocumentStateHintAttributeName);
            AddAttributesToNode(rootNode, XPathForFolderNode, DocumentStateIdAttributeName);
            // This pulls each Folder out of its UploadFolders wrapper directly into the Site, and
            // the next call removes the wrappers, which are now empty.
            MoveNodesUpOneLevel(rootNode, XPathForSiteNode, XPathSubQueryForUploadFoldersNode);
            RemoveUnusedNodes(rootNode, XPathForAllUploadFoldersNode);

            // The same flattening is applied one level up, so each Site ends up as a direct child
            // of Settings.
            MoveNodesUpOneLevel(rootNode, XPathForSettingsNode, XPathSubQueryForSiteNode);
            RemoveUnusedNodes(rootNode, XPathForAllSiteNode);

            // Folder must be renamed before Site, because this path still goes through an element
            // named Site, and it would stop matching once Site became Sites.
            RenameNodes(rootNode, XPathToNewFolderNode, UploadFolderNodeName);
            RenameNodes(rootNode, XPathToNewSiteNode, SiteNodeName);

            // A copy of the reshaped XML is written next to the JSON file, with ".xml" appended to
            // its full name.
            File.WriteAllText(jsonConfigFilePath + ".xml", rootNode.OuterXml);

            return SaveSettingsObject(rootNode.SelectSingleNode(XPathForJsonRoot), jsonConfigFilePath);
        }

        private static Settings SaveSettingsObject(XmlNode jsonNode, string jsonConfigFilePath)
        {
            var serializer = new JsonSerializer();

            using (var memoryStream = new MemoryStream())
            using (var streamWriter = new StreamWriter(memoryStream, System.Text.Encoding.UTF8))
            using (var jsonWriter = new CleanPropertyNamesJsonWriter(streamWriter))
            {
                // Json.NET writes XML attributes as "@"-prefixed properties and element text as
                // "#text", and the writer strips those prefixes. For example, ClientId="abc"
                // becomes "ClientId": "abc". The Settings element itself becomes the single
                // top-level property.
                serializer.Serialize(jsonWriter, jsonNode);

                // Flushing pushes the buffered text into the memory stream; without it, the reader
                // could see an incomplete or empty stream after the rewind.
                streamWriter.Flush();
                memoryStream.Position = 0;
                using (var streamReader = new StreamReader(memoryStream, System.Text.Encoding.UTF8))
                using (var memorySerializerTextReader = new JsonTextReader(streamReader))
                {
                    // RemoveRootElement reads the single top-level "Settings" property, which
                    // unwraps the element that serialization put around the settings.
                    var convertedSettingsDto = serializer.Deserialize<RemoveRootElement>(memorySerializerTextReader);

                    SerializeJsonObject(jsonConfigFilePath, convertedSettingsDto.Settings);
                    return convertedSettingsDto.Settings;
                }
            }
        }

        /// <summary>
        /// Rename all Nodes matching selection
        /// </summary>
        private static void RenameNodes(XmlNode root, string xPathToNode, string newName)
        {
            var nodes = root?.SelectNodes(xPathToNode);
            if (nodes == null) return;
            // The matches are copied first, because the node list is read lazily and its walk
            // would end once the current node is detached.
            foreach (XmlNode node in nodes.Cast<XmlNode>().ToList())
            {
                // A node whose parent is gone cannot be replaced in place, so it is skipped.
                if (root.OwnerDocument == null || node.ParentNode == null) continue;
                var newNode = root.OwnerDocument.CreateElement(newName);
                // The children are copied as markup and reparsed under the new element, and the
                // new element is inserted before the old one so it keeps the same position among
                // its siblings.
                newNode.InnerXml = node.InnerXml;
                CopyAllAttributesValues(node, newNode);
                node.ParentNode.InsertBefore(newNode, node);
                node.ParentNode.RemoveChild(node);
            }
        }

        private static void CopyAllAttributesValues(XmlNode srcNode, XmlElement dstNode)
        {
            if (srcNode.Attributes == null) return;

            foreach (XmlAttribute node in srcNode.Attributes)
            {
                // Only the local name is kept, so any namespace prefix is dropped, and
                // SetAttribute overwrites an attribute that is already present.
                dstNode.SetAttribute(node.LocalName, node.Value);
            }
        }

        /// <summary>
        /// Move all nodes up a level within the same parent matching selection
        /// </summary>
        private static void MoveNodesUpOneLevel(XmlNode root, string xPathToParentTargetNode,
            string xPathSubQueryToParentOfNodesToMove)
        {
            var nodes = root?.SelectNodes(xPathToParentTargetNode);
            if (nodes == null) return;
            foreach (XmlNode node in nodes)
            {
                var subNodes = node?.SelectNodes(xPathSubQueryToParentOfNodesToMove);
                if (subNodes == null) continue;
                foreach (XmlNode subNode in subNodes)
                {
                    // AppendChild takes the child away from its current parent, so the wrapper
                    // loses one child on each pass and the loop ends when it is empty. The moved
                    // children land after the node's existing children.
                    while (subNode.HasChildNodes)
                    {
                        node.AppendChild(subNode.FirstChild);
                    }
                }
            }
        }

        /// <summary>
        /// Remove all nodes matching selection from its parent node.
        /// </summary>
        private static void RemoveUnusedNodes(XmlNode root, string xPathToNode)
        {
            var nodes = root?.SelectNodes(xPathToNode);
            if (nodes == null) return;
            // Copied first for the same reason as in RenameNodes.
            foreach (XmlNode node in nodes.Cast<XmlNode>().ToList())
            {
                node.ParentNode?.RemoveChild(node);
            }
        }

        /// <summary>
        /// Remove an attribute from all nodes matching selection
        /// </summary>
        private static void RemoveUnusedAttributes(XmlNode root, string xPathToNode, string attributeName)
        {
            var nodes = root?.SelectNodes(xPathToNode);
            if (nodes == null) return;
            foreach (XmlNode node in nodes)
            {
                // RemoveNamedItem returns null when the attribute is absent, so nodes without it
                // are left as they are.
                node.Attributes?.RemoveNamedItem(attributeName);
            }
        }

        /// <summary>
        /// Uses the value of an attribute and append to a defined string value
        /// </summary>
        private static void UpdateAttributesValue(XmlNode root, string xPathToNode, string attributeName,
            string replacementValue)
        {
            var nodes = root?.SelectNodes(xPathToNode);
            if (nodes == null) return;
            foreach (XmlNode node in nodes)
            {
                // Only nodes that already carry the attribute are rewritten; the value is placed
                // into the format string at {0}.
                if (node?.Attributes?[attributeName]?.Value != null)
                    node.Attributes[attributeName].Value =
                        string.Format(replacementValue, node.Attributes[attributeName].Value);
            }
        }


        /// <summary>
        /// Add a new attribute to the node matching selection
        /// </summary>
        private static void AddAttributesToNode(XmlNode root, string xPathToNode, string attributeName,
            string attributeValue = "")
        {
            var nodes = root?.SelectNodes(xPathToNode);
            if (nodes == null || root.OwnerDocument == null) return;
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes == null) continue;
                var attribute = root.OwnerDocument.CreateAttribute(attributeName);
                attribute.Value = attributeValue;
                // Appending an attribute whose name is already present replaces the old one, so an
                // existing Token with a value would be reset to the empty default.
                node.Attributes.Append(attribute);
            }
        }

        /// <summary>
        /// Rename an attribute on all nodes matching selection
        /// </summary>
        private static void RenameAttributeOnNode(XmlNode root, string xPathToNode, string originalAttributeName,
            string replacementAttributeName)
        {
            var nodes = root?.SelectNodes(xPathToNode);
            if (nodes == null || root.OwnerDocument == null) return;
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes == null) continue;
                var originalAttribute = node.Attributes[originalAttributeName];
                var originalValue = originalAttribute?.Value ?? string.Empty;
                // The replacement is appended after the removal, so it moves to the end of the
                // attribute list and is created even when the original was absent.
                if (originalAttribute != null) node.Attributes.RemoveNamedItem(originalAttributeName);

                var replacementAttribute = root.OwnerDocument.CreateAttribute(replacementAttributeName);
                replacementAttribute.Value = originalValue;

                node.Attributes.Append(replacementAttribute);
            }
        }

        private class RemoveRootElement
        {
            public Settings Settings { get; set; }
        }

        private class CleanPropertyNamesJsonWriter : JsonTextWriter
        {
            public CleanPropertyNamesJsonWriter(TextWriter writer) : base(writer) { }

            public override void WritePropertyName(string name)
            {
                // Only one leading character is removed, for example "@Name" becomes "Name" and
                // "#text" becomes "text"; other names pass through unchanged.
                var newName = name.StartsWith("@") || name.StartsWith("#") ? name.Substring(1) : name;
                base.WritePropertyName(newName);
            }
        }

        /// <summary>
        /// Json.NET writes a single repeated element as an object and several as an array, so this
        /// converter reads both into a list: a lone object becomes a one-element List&lt;T&gt;.
        /// </summary>
        public class SingleValueArrayConverter<T> : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                serializer.Serialize(writer, value);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                var returnObject = new object();
                if (reader.TokenType == JsonToken.StartObject)
                {
                    T instance = (T)serializer.Deserialize(reader, typeof(T));
                    returnObject = new List<T> { instance };
                }
                else if (reader.TokenType == JsonToken.StartArray)
                {
                    // An array is deserialized as the declared target type, so that type must
                    // itself accept a JSON array.
                    returnObject = serializer.Deserialize(reader, objectType);
                }
                else if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                return returnObject;
            }

            public override bool CanConvert(Type objectType)
            {
                // This returns true for every type, so the converter only changes anything where
                // it is explicitly attached.
                return true;
            }
        }
    }
}
