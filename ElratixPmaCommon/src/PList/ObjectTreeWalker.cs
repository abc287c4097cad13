using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Walks a tree of plain objects: a value that the folder takes as a primitive is folded as
	/// one, else an IDictionary&lt;string, object&gt; is folded as a dictionary and any other
	/// IEnumerable as an array.
	/// </summary>
	/// <typeparam name="O">Output object</typeparam>
	public class ObjectTreeWalker<O> : ITreeWalker<object, O>
	{
		public O Walk(object tree, ITreeFolder<object, O> treeFolder)
		{
			var primitive = treeFolder.SelectPrimitiveFolder(tree);
			if (primitive != null)
				return primitive();

			var dict = tree as IDictionary<string, object>;
			if (dict != null)
				return treeFolder.FoldDict(dict, this);

			var array = tree as IEnumerable;
			if (array != null)
				return treeFolder.FoldArray(array.Cast<object>(), this);

			throw new ArgumentException(string.Format("Unable to fold value of type {0}", tree.GetType()), "tree");
		}
	}
}
