/*
 * Actions run with named arguments and a file store and return an optional exit code.
 */
using System.Collections.Generic;

using Elratix.Pma.WsusPublisher.IO;


namespace Elratix.Pma.WsusPublisher.Actions
{
	interface IAction
	{
		int? Run(Dictionary<string, string> arguments, FsStore fsStore);
	}
}
