namespace NavisworksPlugin.Wizard
{
    /// <summary>A text entry of a site or building list that stands for no choice ("&lt;select site&gt;").</summary>
    public class ListPlaceholder<T>
    {
        public ListPlaceholder(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public override string ToString()
        {
            return Value == null ? "" : Value.ToString();
        }
    }

    /// <summary>A text entry of a model's file list that cannot be chosen; it has the members the list binds to.</summary>
    public class DisabledFilePlaceholder<T> : ListPlaceholder<T>
    {
        public DisabledFilePlaceholder(T value) : base(value)
        {
        }

        public string FileName => ToString();

        public bool Enabled => false;
    }
}
