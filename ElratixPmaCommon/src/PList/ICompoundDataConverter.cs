using System.Collections.Generic;

namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Represent object which folds dictionary and arrays
	/// </summary>
	/// <typeparam name="I">Input node tree type (the type of the node and tree)</typeparam>
	/// <typeparam name="O">Output object</typeparam>
	public interface ICompoundDataConverter<I, O>
	{
		/// <summary>
		/// Fold input array enumerable into a single output object
		/// </summary>
		/// <param name="en">array elements</param>
		/// <param name="w">tree walker</param>
		O FoldArray(IEnumerable<I> en, ITreeWalker<I, O> w);

		/// <summary>
		/// Fold input dictionary enumerable into a single output object
		/// </summary>
		/// <param name="en">dictionary entries</param>
		/// <param name="w">tree walker</param>
		O FoldDict(IEnumerable<KeyValuePair<string, I> > en, ITreeWalker<I,O> w);
	}
}
