namespace Ixtarex.Sequences
{
    /// <summary>
    /// A block property declared with AddProperty: the value the file sets, else DefaultValue.
    /// </summary>
    public class SequenceProperty<T>
    {
        T value;
        bool hasValue;

        public T DefaultValue { get; set; }

        public T ImmediateValue
        {
            get { return hasValue ? value : DefaultValue; }
        }

        internal void Set(T value)
        {
            this.value = value;
            hasValue = true;
        }
    }
}
