namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Represent object which folds a whole tree: its primitives, arrays and dictionaries
	/// </summary>
	/// <typeparam name="I">Input node tree type (the type of the node and tree)</typeparam>
	/// <typeparam name="O">Output object</typeparam>
	public interface ITreeFolder<I, O> : IPrimitiveDataConverter<I, O>, ICompoundDataConverter<I, O>
	{
	}
}
