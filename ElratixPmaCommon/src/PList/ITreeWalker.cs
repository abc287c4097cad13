namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Represent recursive tree structure walker object 
	/// </summary>
	/// <typeparam name="Tree">Input node tree type (the type of the node and tree)</typeparam>
	/// <typeparam name="T">Output object</typeparam>
	public interface ITreeWalker<Tree, T>
	{
		/// <summary>
		/// Walk nodes. Transform every tree node into an object of output type T using folder object
		/// </summary>
		/// <param name="tree">tree node</param>
		/// <param name="treeFolder">folder object which guides a transformation</param>
		T Walk(Tree tree, ITreeFolder<Tree, T> treeFolder);
	}
}
