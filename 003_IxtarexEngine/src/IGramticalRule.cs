namespace Ixtarex.Engine
{
    /// <summary>
    /// One language rule applied to localized text (spacing, punctuation...).
    /// </summary>
    public interface IGramticalRule
    {
        string ApplyRule(string str);
    }
}
