#region Using

using System.Collections.Generic;

#endregion Using

namespace Solvelin.Ace
{
	#region OrderDictionary

	/// <summary>
	/// OrderDictionary
	/// </summary>
	public class OrderDictionary : Dictionary<string, SimulationOrder>
	{
	}

	#endregion OrderDictionary

	#region AccountOrderDictionary

	/// <summary>
	/// AccountOrderDictionary
	/// </summary>
	public class AccountOrderDictionary : Dictionary<string, OrderDictionary>
	{
	}

	#endregion AccountOrderDictionary

	#region SymbolValueDictionary

	/// <summary>
	/// SymbolValueDictionary
	/// </summary>
	public class SymbolValueDictionary : Dictionary<string, SimulatorItemValues>
	{
	}

	#endregion SymbolValueDictionary

	#region AccountSymbolDictionary

	/// <summary>
	/// AccountSymbolDictionary
	/// </summary>
	public class AccountSymbolDictionary : Dictionary<string, SymbolValueDictionary>
	{
	}

	#endregion AccountSymbolDictionary
}
