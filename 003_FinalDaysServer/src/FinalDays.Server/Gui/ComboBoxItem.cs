/*
 * Pairs a typed value with display text. ToString returns only the text, so a list that shows its
 * items through ToString displays the description.
 */
namespace FinalDays.Server.Gui
{
    public class ComboBoxItem<T>
    {
        public string Description { get; }
        public T Value { get; }

        public ComboBoxItem(string description, T value)
        {
            Description = description;
            Value = value;
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
