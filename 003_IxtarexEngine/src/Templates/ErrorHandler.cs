/*
 * Handles template loading errors. The node, property and reference callbacks return at once when
 * SilenceLogs is set. A missing template file is replaced by an empty named TObject marked
 * FileNotFound, so loading can continue with a placeholder.
 */
using System.IO;
using Ixtarex.Templates;

namespace Ixtarex.Engine.Templates
{
	internal class ErrorHandler : ITemplateErrorHandler
	{
		public bool SilenceLogs { get; set; }

		public ErrorHandler(bool silenceLogs)
		{
			SilenceLogs = silenceLogs;
		}

		void ITemplateErrorHandler.OnNodeTypeNotFound(TNode node)
		{
			if (SilenceLogs)
				return;

			// The message holds the node path and, for a TObject with an ExtendedType, that type
			// in parentheses.
			string message = "Template node type is unresolvable: " + node.Path;

			if (node is TObject)
			{
				string extendedType = ((TObject)node).ExtendedType;
				if (extendedType != null)
					message += " (" + extendedType + ")";
			}
		}

		void ITemplateErrorHandler.OnPropertyNotFound(object instance, TName name)
		{
			if (SilenceLogs)
				return;
		}

		/// <summary>
		/// For example, "maps/intro.tmpl" gives Name "intro" and keeps the full name as SourceName.
		/// GameObjectConverter.IsColladaTemplate looks for this FileNotFound mark.
		/// </summary>
		TObject ITemplateErrorHandler.OnTemplateFileNotFound(string fileName)
		{
			TObject tobject = new TObject()
			                    {
                                    Name = Path.GetFileNameWithoutExtension(fileName),
                                    SourceName = fileName
			                    };
			tobject.SetLoadError(TemplateExtensions.LoadError.FileNotFound);
			return tobject;
		}

		void ITemplateErrorHandler.OnReferenceNotFound(string referencePath)
		{
			if (SilenceLogs)
				return;
		}
	}
}
