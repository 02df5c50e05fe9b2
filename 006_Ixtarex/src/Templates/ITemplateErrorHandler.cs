namespace Ixtarex.Templates
{
    /// <summary>
    /// Called on template errors instead of throwing a TemplateException.
    /// </summary>
    public interface ITemplateErrorHandler
    {
        void OnNodeTypeNotFound(TNode node);

        void OnPropertyNotFound(object instance, TName name);

        /// <summary>
        /// Gives the template to use in place of a missing file.
        /// </summary>
        TObject OnTemplateFileNotFound(string fileName);

        void OnReferenceNotFound(string referencePath);
    }
}
