/*
 * Defines overridable entry points for handling exceptions. The delegate overload takes the
 * declaring type name from the handler's method, or null when there is no handler. Every other
 * HandleException overload fills in null for the missing catching type or message and forwards to
 * the five-argument overload. Derived classes can override that overload and HandleError to do the
 * actual reporting.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.VisualStudio.Tools.Applications;

namespace MellaLor.Util
{
    public class ExceptionHandler
	{
		public virtual void HandleException(Exception exception, Delegate handler, bool displayError, MemberInfo catchingType)
		{
			string declaringTypeName = null;
			if (handler != null)
				declaringTypeName = handler.Method.DeclaringType.Name;
			HandleException(exception, declaringTypeName, displayError, catchingType);
		}

		public virtual void HandleException(Exception exception, string declaringTypeName, bool displayError)
		{
			HandleException(exception, declaringTypeName, displayError, null, null);
		}

		public virtual void HandleException(Exception exception, string declaringTypeName, bool displayError, string message)
		{
			HandleException(exception, declaringTypeName, displayError, null, message);
		}

		public virtual void HandleException(
			Exception exception,
			string declaringTypeName,
			bool displayError,
			MemberInfo catchingType)
		{
			HandleException(exception, declaringTypeName, displayError, catchingType, null);
		}

		public virtual void HandleException(Exception exception, string declaringTypeName, bool displayError, MemberInfo catchingType, string message)
		{
		}

		public virtual void HandleError(string source, string displayMessage, string detailedErrorMessage)
		{
		}
	}
}
