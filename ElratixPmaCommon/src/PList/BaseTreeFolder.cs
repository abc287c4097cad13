using System;
using System.Collections.Generic;
using System.Linq;

namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Walks each array element and each dictionary value with the given walker, and hands the
	/// results, in order and with their keys, to AsArray and AsDictionary.
	/// </summary>
	/// <typeparam name="I">Input node tree type (the type of the node and tree)</typeparam>
	/// <typeparam name="O">Output object</typeparam>
	public abstract class BaseTreeFolder<I, O> : ITreeFolder<I, O>
	{
		public abstract Func<O> SelectPrimitiveFolder(I input);

		public O FoldArray(IEnumerable<I> en, ITreeWalker<I, O> w)
		{
			return AsArray(en.Select(x => w.Walk(x, this)).ToList());
		}

		public O FoldDict(IEnumerable<KeyValuePair<string, I>> en, ITreeWalker<I, O> w)
		{
			return AsDictionary(en.Select(x => new KeyValuePair<string, O>(x.Key, w.Walk(x.Value, this))).ToList());
		}

		protected abstract O AsArray(IEnumerable<O> l);

		protected abstract O AsDictionary(IEnumerable<KeyValuePair<string, O>> dict);
	}
}
