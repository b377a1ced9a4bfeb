/*
 * Builds a server player with no network connection, so self-tests can drive real inventory code.
 * The constructor wires proxy-backed world data, role and inventory manager objects, and their
 * calls route back into FakePlayer's own dictionary and lists. It then wraps them in an emitted
 * IServerPlayer subclass of ServerPlayerStub. Inventories opened through the manager land in
 * Inventories, stacks given to the player are cloned into Given, and chat and error output lands
 * in Messages. Move and Flip call the inventory's own move and swap code with this player as the
 * actor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace PelsaBex;

// Настоящие инвентари — те же классы, в которые лазит игра. Открытие/закрытие и
// TryMoveItemStack отработают родной веткой, и TryActivateSlot/OnActivateSlotClient
// увидят тот приём инвентаря, который видели бы на клиенте. Дыра одна:
// IsInInteractionRangeOf на живом игроке — и её затыкает подмена.
internal class FakePlayer
{
	private readonly ICoreServerAPI api;
	public readonly string Uid, Name;
	public readonly EntityPlayer Entity;
	public readonly IServerPlayer Player;
	/// <summary>
	/// Keyed by InventoryID. The manager proxy reads and writes this same dictionary, so
	/// inventories opened through the game and the Bag share one registry.
	/// </summary>
	public readonly Dictionary<string, IInventory> Inventories = new();
	/// <summary>
	/// Active is what the manager proxy reports as the active hotbar slot.
	/// </summary>
	public readonly DummySlot Active = new();
	public readonly DummySlot Mouse = new();
	/// <summary>
	/// Holds clones of every stack accepted by TryGiveItemstack, in arrival order.
	/// </summary>
	public readonly List<ItemStack> Given = new();
	public readonly List<string> Messages = new();
	public readonly OpenInv Bag;

	public FakePlayer(ICoreServerAPI api, string uid, string name)
	{
		this.api = api;
		Uid = uid; Name = name;
		Entity = new EntityPlayer();
		// Stores the uid in the entity's watched attributes under playerUID, the same value
		// PlayerUID returns.
		Entity.WatchedAttributes.SetString("playerUID", uid);

		// An eight-slot inventory that always counts as open, registered at construction, so tests
		// have a source or target without calling Open.
		Bag = new OpenInv(api, 8);
		Inventories[Bag.InventoryID] = Bag;

		// Only the game mode and uid are answered. Every other world-data member gets the empty
		// default that Stub builds for its return type.
		var wpd = Stub.Make<IWorldPlayerData>((n, _) => n switch
		{
			"get_CurrentGameMode" => EnumGameMode.Survival,
			"get_PlayerUID" => uid,
			_ => Stub.None,
		});
		// Dispatch is by method name only. The when guard limits GetInventory to the one-argument
		// overload, and any other overload falls through to the empty default.
		var mgr = Stub.Make<IPlayerInventoryManager>((n, a) =>
			n switch
			{
				"get_ActiveHotbarSlot" => Active,
				"get_Inventories" => Inventories,
				"GetInventory" when a.Length == 1 => Inventories.TryGetValue((string)a[0], out var i) ? i : null,
				"OpenInventory" => Open((IInventory)a[0]),
				"CloseInventory" => Close((IInventory)a[0]),
				"HasInventory" => Inventories.ContainsValue((IInventory)a[0]),
				"TryGiveItemstack" => Give((ItemStack)a[0]),
				_ => Stub.None
			});
		// The role proxy answers every call with defaults.
		Player = ServerPlayerStub.Make(this, mgr, wpd,
			Stub.Make<IPlayerRole>((_, _) => Stub.None));
	}

	internal object Note(string s)
	{
		// Null strings are skipped, so Messages never holds null.
		if (s != null) Messages.Add(s);
		return null;
	}

	private object Open(IInventory inv)
	{
		// Registers the inventory before opening it, replacing any earlier inventory with the same
		// id.
		Inventories[inv.InventoryID] = inv;
		return inv.Open(Player);
	}
	private object Close(IInventory inv)
	{
		// Inventories without RemoveOnClose stay registered after closing, so GetInventory still
		// finds them.
		if (inv.RemoveOnClose) Inventories.Remove(inv.InventoryID);
		return inv.Close(Player);
	}
	private object Give(ItemStack st)
	{
		// A null stack is refused with false.
		if (st == null) return false;
		Given.Add(st.Clone());
		// Zeroing the caller's stack after cloning reports the whole stack as taken, while the
		// clone in Given keeps the original size. For example, a stack of 5 leaves 0 behind and 5
		// in Given.
		st.StackSize = 0;
		return true;
	}

	/// <summary>
	/// ActingPlayer is set so inventory code sees this player as the actor. qty is the requested
	/// quantity.
	/// </summary>
	public ItemStackMoveOperation Op(EnumMouseButton b, int qty = 1) =>
		new(api.World, b, default, EnumMergePriority.AutoMerge, qty)
			{ ActingPlayer = Player };

	public bool Move(IInventory from, int fromSlot, IInventory to, int toSlot, int qty)
	{
		var op = Op(EnumMouseButton.Left, qty);
		// The two arrays pair up by index, holding inventory ids and slot numbers for the source
		// and then the target. The move runs through the source inventory's own TryMoveItemStack
		// as a left-click operation.
		return from.TryMoveItemStack(Player, new[] { from.InventoryID, to.InventoryID },
			new[] { fromSlot, toSlot }, ref op);
	}

	/// <summary>
	/// The cast means from must derive from InventoryBase, otherwise this throws
	/// InvalidCastException.
	/// </summary>
	public bool Flip(IInventory from, int fromSlot, IInventory to, int toSlot) =>
		((InventoryBase)from).TryFlipItemStack(Player, new[] { from.InventoryID, to.InventoryID },
			new[] { fromSlot, toSlot }, new long[2]);

	// Как DummyInventory, но считается открытым для любого игрока.
	public class OpenInv(ICoreAPI api, int slots) : DummyInventory(api, slots)
	{
		/// <summary>
		/// Reporting every player as having opened it lets slot operations go ahead without an Open
		/// call.
		/// </summary>
		public override bool HasOpened(IPlayer player) => true;
	}
}

/// <summary>
/// Holds the member bodies for the emitted player type. It does not declare IServerPlayer itself:
/// the emitted subclass adds that interface, and these public virtual members satisfy it by name
/// and signature.
/// </summary>
public abstract class ServerPlayerStub
{
	private FakePlayer f;
	private IPlayerInventoryManager mgr;
	private IWorldPlayerData data;

	internal static IServerPlayer Make(FakePlayer f, IPlayerInventoryManager mgr,
		IWorldPlayerData data, IPlayerRole role)
	{
		// The type is emitted once and cached in made, and later calls only instantiate it.
		if (made == null) made = Emit();
		var o = (ServerPlayerStub)Activator.CreateInstance(made);
		o.f = f; o.mgr = mgr; o.data = data; o.Role = role;
		// The cast is checked only at run time: ServerPlayerStub has no static relation to
		// IServerPlayer; only the emitted subclass implements it.
		return (IServerPlayer)o;
	}

	private static System.Type made;

	private static System.Type Emit()
	{
		var ab = System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(
			new AssemblyName("PelsaBexSelfTestStub"),
			System.Reflection.Emit.AssemblyBuilderAccess.Run);
		// IgnoresAccessChecksTo lets the dynamic assembly skip access checks against
		// VintagestoryAPI, which is why the lookup below also searches non-public members.
		ab.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(
			typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute)
				.GetConstructor([typeof(string)]),
			new object[] { "VintagestoryAPI" }));
		var tb = ab.DefineDynamicModule("m").DefineType("ServerPlayerStubImpl",
			TypeAttributes.Public, typeof(ServerPlayerStub));
		tb.AddInterfaceImplementation(typeof(IServerPlayer));
		var ir = typeof(IPlayer).GetMethod("IsInInteractionRangeOf",
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
			new Type[] { typeof(BlockPos), typeof(float) }, null);
		// An explicit private override for the BlockPos/float overload of IsInInteractionRangeOf.
		// Its body pushes 1 and returns, so it always answers true.
		var m = tb.DefineMethod("IPlayer.IsInInteractionRangeOfBlock",
			MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual |
				MethodAttributes.HideBySig | MethodAttributes.NewSlot,
			typeof(bool), new Type[] { typeof(BlockPos), typeof(float) });
		var ig = m.GetILGenerator();
		ig.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_1);
		ig.Emit(System.Reflection.Emit.OpCodes.Ret);
		tb.DefineMethodOverride(m, ir);
		tb.DefineDefaultConstructor(MethodAttributes.Public);
		return tb.CreateType();
	}

	public virtual int ItemCollectMode { get; set; }
	public virtual int CurrentChunkSentRadius { get; set; }
	/// <summary>
	/// These fixed values describe a connected, playing local client.
	/// </summary>
	public virtual EnumClientState ConnectionState => EnumClientState.Playing;
	public virtual string IpAddress => "127.0.0.1";
	public virtual string LanguageCode => "ru";
	public virtual float Ping => 0;
	public virtual IServerPlayerData ServerData => null;
	public virtual event OnEntityAction InWorldAction { add { } remove { } }
	public virtual void BroadcastPlayerData(bool sendInventory = false) { }
	public virtual void Disconnect() { }
	public virtual void Disconnect(string message) { }
	/// <summary>
	/// Only the code is recorded, prefixed with error:, so tests match on codes. The message text
	/// and arguments are dropped.
	/// </summary>
	public virtual void SendIngameError(string code, string message = null, params object[] langparams) => f.Note("error:" + code);
	/// <summary>
	/// The raw message text is recorded; group, chat type and localisation arguments are ignored.
	/// </summary>
	public virtual void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => f.Note(message);
	public virtual void SendLocalisedMessage(int groupId, string message, params object[] args) => f.Note(message);
	public virtual void SetRole(string roleCode) { }
	public virtual void SetSpawnPosition(PlayerSpawnPos pos) { }
	public virtual void ClearSpawnPosition() { }
	public virtual FuzzyEntityPos GetSpawnPosition(bool consumeSpawnUse) => null;
	public virtual void SetModData<T>(string key, T data) { }
	/// <summary>
	/// Mod data is not stored, so the getters return the supplied default or null.
	/// </summary>
	public virtual T GetModData<T>(string key, T defaultValue = default) => defaultValue;
	public virtual void SetModdata(string key, byte[] data) { }
	public virtual void RemoveModdata(string key) { }
	public virtual byte[] GetModdata(string key) => null;
	public virtual IPlayerRole Role { get; set; }
	public virtual PlayerGroupMembership[] Groups => Array.Empty<PlayerGroupMembership>();
	public virtual List<Entitlement> Entitlements => new();
	public virtual BlockSelection CurrentBlockSelection => null;
	public virtual EntitySelection CurrentEntitySelection => null;
	public virtual string PlayerName => f.Name;
	public virtual string PlayerUID => f.Uid;
	public virtual int ClientId => 0;
	public virtual EntityPlayer Entity => f.Entity;
	public virtual IWorldPlayerData WorldData => data;
	public virtual IPlayerInventoryManager InventoryManager => mgr;
	public virtual string[] Privileges => Array.Empty<string>();
	public virtual bool ImmersiveFpMode => false;
	public virtual PlayerGroupMembership[] GetGroups() => Groups;
	public virtual PlayerGroupMembership GetGroup(int groupId) => null;
	/// <summary>
	/// Only the use-block, build-block and chat privileges are granted, and anything else is
	/// denied.
	/// </summary>
	public virtual bool HasPrivilege(string privilegeCode) =>
		privilegeCode == Privilege.useblock || privilegeCode == Privilege.buildblocks || privilegeCode == Privilege.chat;
	/// <summary>
	/// This is the entity overload of the range check; the block-position overload is the emitted
	/// one.
	/// </summary>
	public virtual bool IsInInteractionRangeOf(Entity entity, float slack = 0.25f) => true;
}
