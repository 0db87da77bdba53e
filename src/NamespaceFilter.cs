using System;

namespace v8sharp
{
	/// <summary>
	/// Includes the types whose namespace is exactly the given one.
	/// </summary>
	internal sealed class NamespaceFilter
	{
		private string nameSpace;

		public NamespaceFilter(string nameSpace)
		{
			this.nameSpace = nameSpace;
		}

		public bool Include(Type type)
		{
			return type.Namespace == this.nameSpace;
		}
	}
}
