/*
 * Protobuf messages carrying a list of names, and a request to add or remove one door group by
 * name.
 */
using ProtoBuf;

namespace PelsaBex;

// Сеть subjects.

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DoorGroupsMsg {
    public List<string> Names = new();
}

// Свои группы на двери: Add — имя, Add=false — удалить.
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DoorGroupReq {
    public bool Add;
    public string? Name;
}
