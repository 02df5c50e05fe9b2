using System;

namespace Ixtarex.Templates
{
    /// <summary>
    /// Converts values of some types to template nodes and back.
    /// </summary>
    public interface ITemplateConverter
    {
        bool CanConvertToTemplate(object sourceInstance);

        TNode ConvertToTemplate(object sourceInstance, TemplateContext context);

        bool CanConvertFromTemplate(Type targetType, TNode sourceNode);

        object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context);
    }
}
