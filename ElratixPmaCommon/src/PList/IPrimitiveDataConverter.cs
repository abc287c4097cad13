using System;

namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Represent object which folds primitives
	/// </summary>
	/// <typeparam name="I">Input node tree type (the type of the node and tree)</typeparam>
	/// <typeparam name="O">Output object</typeparam>
	public interface IPrimitiveDataConverter<I, O>
	{
		/// <summary>
		/// Picks a folder for this primitive; invoking the returned delegate yields the output.
		/// </summary>
		Func<O> SelectPrimitiveFolder(I input);
	}
}
