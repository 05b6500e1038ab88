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

	#region AccountOrderDictionay

	/// <summary>
	/// AccountOrderDictionay
	/// </summary>
	public class AccountOrderDictionay : Dictionary<string, OrderDictionary>
	{
	}

	#endregion AccountOrderDictionay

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
