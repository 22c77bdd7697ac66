// Stand-in for the game: the game manager's item drops, water changes and persistent players.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameManager
{
    public PersistentPlayerList persistentPlayers = new PersistentPlayerList();

    public void ItemDropServer(ItemStack _itemStack, Vector3 _dropPos, Vector3 _randomPosAdd, int _entityId, float _lifetime, bool _bDropPosIsRelativeToHead)
    {
        Entity by = World != null && _bDropPosIsRelativeToHead ? World.GetEntity(_entityId) : null;
        Vector3 at = by != null ? by.GetPosition() + _dropPos : _dropPos;
        Debug.Log("Dropped " + _itemStack.count + " " + _itemStack.itemValue + " at " + at);
    }

    // Sets each cell's water; the server passes the changes on to its clients.
    public void SetWaterRPC(NetPackageWaterSet _package)
    {
        foreach (KeyValuePair<Vector3i, WaterValue> change in _package.Changes)
        {
            World.SetWater(change.Key, change.Value.GetMass());
        }
        ConnectionManager net = ConnectionManager.Instance;
        if (net != null && net.IsServer && !net.IsSinglePlayer)
        {
            net.SendPackage(_package);
        }
    }

    // The primary player's data, or the local user's when no player is in the world.
    public PersistentPlayerData GetPersistentLocalPlayer()
    {
        EntityPlayerLocal player = World != null ? World.GetPrimaryPlayer() : null;
        return player != null ? persistentPlayers.GetPlayerDataFromEntityID(player.entityId)
            : persistentPlayers.GetPlayerData(Platform.PlatformManager.InternalLocalUserIdentifier);
    }
}
