/*
 * An integer option control that stores a selected index into a fixed list of option labels.
 * Initial and default indices at or past the end are moved to the last option with a trace
 * warning, and the default falls back to the initial index when none is given.
 */
namespace Octopus.Colori.Correction.Effects.Controls;

public class Choice : IOptionControl<int>
{
    public string Id { get; }
    public string Label { get; }
    public int Value { get; set; }
    public int DefaultValue { get; }
    public IReadOnlyList<string> Options { get; }

    public Choice(string id, string label, string[] options, int initialChoice, int? defaultChoice = null)
    {
        // Example: with three options and initialChoice 5, the warning is traced and the index
        // becomes 2.
        if (initialChoice >= options.Length)
        {
            System.Diagnostics.Trace.TraceWarning($"Effect choice control '{id}' initial choice index {initialChoice} is out of range, defaulting to last option.");
            initialChoice = options.Length - 1;
        }
        if (defaultChoice.HasValue && defaultChoice.Value >= options.Length)
        {
            System.Diagnostics.Trace.TraceWarning($"Effect choice control '{id}' default choice index {defaultChoice} is out of range, defaulting to last option.");
            defaultChoice = options.Length - 1;
        }
        Id = id;
        Label = label;
        Value = initialChoice;
        DefaultValue = defaultChoice ?? initialChoice;
        // ToArray copies the caller's array, so later changes to it don't reach Options.
        Options = options.ToArray();
    }

    public object GetValue()
    {
        return Value;
    }

    public bool SetValue(object value)
    {
        if (value is int index)
        {
            Value = index;
            return true;
        }
        return false;
    }

    public IControl Clone()
    {
        // MemberwiseClone makes a shallow copy, so the clone shares the same Options array.
        return (Choice)MemberwiseClone();
    }
}
