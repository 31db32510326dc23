// Stand-in for the maker's holder-definition reader. Its XML format is its own, as plain as will do:
// every value is the text of a child element named as the caller asks, for example
//   <Name>Two-slot holder</Name>  <Guid>3f2504e0-4f89-11d3-9a0c-0305e82c3301</Guid>
//   <PromptForUser>true</PromptForUser>  <DefinitionVersion>1.2</DefinitionVersion>
//   <PixelSizeWidth>500 nm</PixelSizeWidth>  (a number, a space, and m, mm, um or nm)
//   <Rotation>90 deg</Rotation>  (a number, a space, and deg or rad)
// Numbers use the invariant culture. ReadDouble reads the text of the node it is given. A position
// is a node holding the lengths X, Y and Z and the optional angle Rotation (0 deg when absent):
//   <HolderOffset><X>1 mm</X><Y>-2 mm</Y><Z>0 m</Z><Rotation>90 deg</Rotation></HolderOffset>
using System;
using System.Globalization;
using System.Xml;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Angle = Rendario.Types.Angle;

namespace Rendario.Applications.Perseus.HolderManager
{
    public static class DefinitionUtils
    {
        private static readonly string[] lengthUnits = { "m", "mm", "um", "nm" };
        private static readonly string[] angleUnits = { "rad", "deg" };

        public static string ReadName(XmlNode node, bool optional)
        {
            string text = ReadText(node, "Name");
            if (text == null && !optional)
                throw new Exception("Name missing.");
            return text;
        }

        public static Guid ReadGuid(XmlNode node, bool optional)
        {
            return ReadGuid(node, "Guid", optional);
        }

        public static Guid ReadGuid(XmlNode node, string name, bool optional)
        {
            string text = ReadText(node, name);
            if (text == null)
            {
                if (optional) return Guid.Empty;
                throw new Exception(name + " missing.");
            }

            Guid guid;
            if (!Guid.TryParse(text, out guid))
                throw new Exception("Invalid " + name + ".");
            return guid;
        }

        public static bool ReadBool(XmlNode node, string name, bool optional, bool defaultValue)
        {
            string text = ReadText(node, name);
            if (text == null)
            {
                if (optional) return defaultValue;
                throw new Exception(name + " missing.");
            }

            bool value;
            if (!bool.TryParse(text, out value))
                throw new Exception("Invalid " + name + ".");
            return value;
        }

        public static double ReadDouble(XmlNode node, string errorMessage)
        {
            double value;
            if (node == null || !double.TryParse(node.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new Exception(errorMessage);
            return value;
        }

        /// <summary>
        /// A missing version throws missingMessage when required, and gives null otherwise.
        /// </summary>
        public static Version ReadVersion(XmlNode node, string name, string missingMessage, string invalidMessage, bool required)
        {
            string text = ReadText(node, name);
            if (text == null)
            {
                if (required) throw new Exception(missingMessage);
                return null;
            }

            Version version;
            if (!Version.TryParse(text, out version))
                throw new Exception(invalidMessage);
            return version;
        }

        /// <summary>
        /// A missing optional length gives defaultValue; a missing required one throws missingMessage.
        /// </summary>
        public static Length ReadLength(XmlNode node, string name, string missingMessage, string invalidMessage, bool optional, Length? defaultValue)
        {
            string text = ReadText(node, name);
            if (text == null)
            {
                if (optional && defaultValue.HasValue) return defaultValue.Value;
                throw new Exception(missingMessage);
            }

            double value;
            int unit = ParseQuantity(text, lengthUnits, invalidMessage, out value);
            return new Length(value, (LengthUnit)unit);
        }

        /// <summary>
        /// A missing optional angle gives defaultValue, which may be null; a missing required one
        /// throws missingMessage.
        /// </summary>
        public static Angle ReadAngle(XmlNode node, string name, string missingMessage, string invalidMessage, bool optional, Angle defaultValue)
        {
            string text = ReadText(node, name);
            if (text == null)
            {
                if (optional) return defaultValue;
                throw new Exception(missingMessage);
            }

            double value;
            int unit = ParseQuantity(text, angleUnits, invalidMessage, out value);
            return new Angle(value, (AngleUnit)unit);
        }

        /// <summary>
        /// A missing position node gives defaultValue unless required; a node whose values cannot be
        /// read throws errorMessage.
        /// </summary>
        public static Position? ReadPosition(XmlNode node, string errorMessage, bool required, Position? defaultValue)
        {
            if (node == null)
            {
                if (required) throw new Exception(errorMessage);
                return defaultValue;
            }

            Angle rotation = ReadAngle(node, "Rotation", errorMessage, errorMessage, true, new Angle(0, AngleUnit.Degrees));
            return new Position(ReadLength(node, "X", errorMessage, errorMessage, false, null),
                                ReadLength(node, "Y", errorMessage, errorMessage, false, null),
                                ReadLength(node, "Z", errorMessage, errorMessage, false, null),
                                new Base.Types.Angle(rotation.Value, rotation.Unit), null, null);
        }

        private static string ReadText(XmlNode node, string name)
        {
            XmlNode child = node == null ? null : node.SelectSingleNode(name);
            if (child == null || string.IsNullOrWhiteSpace(child.InnerText))
                return null;
            return child.InnerText.Trim();
        }

        private static int ParseQuantity(string text, string[] units, string invalidMessage, out double value)
        {
            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int unit = parts.Length == 2 ? Array.IndexOf(units, parts[1]) : -1;
            if (unit < 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new Exception(invalidMessage);
            return unit;
        }
    }
}
