/*
 * Holds the player's control settings as an object for XML serialisation: the chosen keyboard
 * layout, stored as an integer id, and a list of custom bindings, each pairing an action id with
 * an integer input code. The enum-typed properties are ignored by the serializer and only cast to
 * and from those integers, so the XML holds plain numbers. Reading and writing go through
 * MiscHelper's XML helpers.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Helpers;

namespace FinalDays.Client.Services.ConfigRepository
{
    [XmlRoot("finalDaysControls")]
    public class ControlsConfig
    {
        [XmlElement("keyboardConfig")]
        public int KeyboardConfigId { get; set; }

        [XmlIgnore]
        public KeyboardConfigType KeyboardConfig
        {
            // The cast is unchecked, so an id with no matching enum member still yields a
            // KeyboardConfigType value.
            get => (KeyboardConfigType) KeyboardConfigId;
            set => KeyboardConfigId = (int) value;
        }

        [XmlArray("customKeyBinds")]
        public List<KeyBind> CustomKeyBinds { get; set; }

        public ControlsConfig()
        {
            CustomKeyBinds = new List<KeyBind>();
            KeyboardConfig = KeyboardConfigType.Default;
        }

        public void WriteToFile(string filePath)
        {
            MiscHelper.WriteXml(this, filePath);
        }

        public static ControlsConfig FromFile(string filePath)
        {
            return MiscHelper.ReadXml<ControlsConfig>(filePath);
        }
    }

    [XmlType("keyBind")]
    public class KeyBind
    {
        [XmlAttribute("actionId")]
        public int ActionId { get; set; }

        [XmlIgnore]
        public ActionInputType Action
        {
            get => (ActionInputType) ActionId;
            set => ActionId = (int) value;
        }

        [XmlAttribute("inputCode")]
        public int InputCode { get; set; }

        /// <summary>
        /// XmlSerializer, whose attributes this type uses, needs a public parameterless constructor
        /// to create instances.
        /// </summary>
        public KeyBind()
        {
        }

        public KeyBind(ActionInputType action, int inputCode)
        {
            Action = action;
            InputCode = inputCode;
        }
    }
}
