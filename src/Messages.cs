/*
 * Plain data carriers for the network messages of the subject system, each serialized by
 * protobuf-net with every public field mapped implicitly. Requests name an entity or a recruiter
 * by its long id. Replies carry subject rows, per-player caps and route coordinates as flat
 * integer lists. No class holds logic; both ends must agree on these field sets.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace PelsaBex;

/// <summary> Покупка подданного у рекрута. </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class BuyMsg
{
    public long Recruiter;
    public string Role;
}

/// <summary> Приказ подданному. </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class OrderMsg
{
    public long Entity;
    public string Action;
    /// <summary>
    /// One declaration makes four separate public int fields, and each is serialized as its own
    /// member.
    /// </summary>
    public int X, Y, Z, Value;
}

/// <summary> Запрос списка своих подданных. </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ListReq { public int Dummy; }

/// <summary>
/// One subject's summary row. Most fields share their names with SubjectRecord, and Loaded, Health,
/// Arrows and Gear add live entity state.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SubjectRow
{
    /// <summary>
    /// Mode and Status are free-form string codes here, with no fixed set enforced by this class.
    /// </summary>
    public string Uid, Name, Role, Mode, Status, Group;
    public long EntityId;
    /// <summary> Сущность сейчас на сервере. </summary>
    public bool Loaded;
    /// <summary> Стоит пост. </summary>
    public bool HasPost;
    /// <summary> Работа готова: сырьё на месте. </summary>
    public bool WorkReady;
    /// <summary> Позиция в отряде. </summary>
    public int GroupIndex, Points;
    public int X, Y, Z;
    public int BedX, BedY, BedZ;
    public float Health, MaxHealth;
    /// <summary> На сколько игровых дней вперёд заплачено. </summary>
    public float PaidDays;
    /// <summary> Что ему дали и не взял. Пусто — ждать нечего. </summary>
    public string Pending;
    public string Pursue;
    /// <summary> За кем вступается: «defend» | «strangers» | «never». </summary>
    public string People;
    /// <summary> Дистанция в блоках. </summary>
    public int FireRange;
    /// <summary> Сколько стрел на поясе. </summary>
    public int Arrows;
    /// <summary> Что на нём надето. </summary>
    public List<string> Gear;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ListMsg
{
    /// <summary> Кап на одного игрока. </summary>
    public int MaxPerPlayer;
    /// <summary> Кап номеров в отряде. </summary>
    public int MaxGroupSize;
    /// <summary>
    /// The initializer gives a fresh message an empty list rather than null. The same holds for the
    /// list fields of RouteMsg.
    /// </summary>
    public List<SubjectRow> Rows = new();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RemoteMsg
{
    public string Action, Uid, Leader;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RouteReq
{
    public long Entity;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RouteMsg
{
    public long Entity;
    public string Key;
    /// <summary>
    /// Coordinates travel as flat int lists rather than position objects, so the reader must know
    /// how to split them.
    /// </summary>
    public List<int> Xyz = new();
    public List<int> LegEnd = new();
    public List<int> Failed = new();
    public bool Done;
}
