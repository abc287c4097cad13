/*
 * Declares two states, New and Initialized, which as enum members take the values 0 and 1.
 */
using System.Data.SQLite;

using Microsoft.UpdateServices.Administration;

using Elratix.Pma.Common;
using Elratix.Pma.Common.PList;


namespace Elratix.Pma.WsusPublisher.Core
{
	enum UpdateMetaInfoRepoState {
		New,
		Initialized
	}
}
