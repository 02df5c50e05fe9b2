/*
 * Thrown for template failures such as duplicate nodes, unreadable values, and unresolved types,
 * members or references when no error handler is set.
 */
using System;

namespace Ixtarex.Templates
{
    public class TemplateException : Exception
    {
        public TemplateException() : base("Template error")
        {
        }

        public TemplateException(string message) : base(message)
        {
        }

        public TemplateException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
