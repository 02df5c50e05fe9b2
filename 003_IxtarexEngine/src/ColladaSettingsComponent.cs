using System.Collections.Generic;
#if ASPECTS
using Ixtarex.Aspects;
#endif
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class ColladaTemplateRule
    {
        public string NamePattern { get; set; }

        [FileName("All", "*.tx")]
        public string TemplateFileName { get; set; }

        public bool Matches(ColladaDatabaseNode node)
        {
            if (string.IsNullOrEmpty(NamePattern))
            {
                return false;
            }

            if (nameRegEx == null)
            {
                nameRegEx = MoreReflection.CreateRegexNewInstance(NamePattern);
            }

            if (nameRegEx.Matches(node.Name ?? string.Empty).Count == 0)
            {
                return false;
            }

            return true;
        }

        System.Text.RegularExpressions.Regex nameRegEx;
        System.Text.RegularExpressions.Regex typeRegEx;
    }

    [Component("Graphics", true)]
    public class ColladaSettingsComponent : Component
    {
        public List<ColladaTemplateRule> TemplateRules { get; set; } = new List<ColladaTemplateRule>();

        public void ProcessNode(TObject obj, ColladaDatabaseNode node)
        {
            foreach (ColladaTemplateRule rule in TemplateRules)
            {
                if (rule.Matches(node))
                {
                    TObject templateObj = TObject.FromFile(rule.TemplateFileName);
                    foreach (TNode objNode in templateObj.Nodes())
                    {
                        obj.Add(objNode.Copy(), true);
                    }
                }
            }
        }
    }
}
