/*
 * Moves ownership of a world object to the peer that owns a worker, so that the worker can act on
 * it. Request sends a routed RPC to the server, or handles the request in place when run on the
 * server. The server checks who is asking and forwards the request to the target's current owner,
 * who checks again and hands ownership over. Request returns true only once the target is already
 * owned locally, so callers retry until it does.
 */
namespace GreydwarfWorkers
{
    public static class WorkerWorldOwnership
    {
        private const string OwnershipRPC = "GreydwarfWorkers_RequestWorldObjectOwnership";
        public static bool Request(GreydwarfWorker worker, ZNetView targetView, WorkerWorldObjectType objectType)
        {
            // Only the peer that owns the worker may ask; any other caller gets false and nothing
            // is sent.
            if (worker == null || !worker.IsNetworkOwner || targetView == null || !targetView.IsValid()) return false;
            if (targetView.IsOwner()) return true;
            var workerView = worker.GetComponent<ZNetView>(); if (workerView == null || !workerView.IsValid()) return false;
            var workerZdo = workerView.GetZDO(); var targetZdo = targetView.GetZDO(); if (workerZdo == null || targetZdo == null) return false;
            // The requester ID must be this session, and it travels with the request so that each
            // later hop can check it again.
            var requester = workerZdo.GetOwner(); if (requester != ZDOMan.GetSessionID()) return false;
            var workerId = workerZdo.m_uid; var targetId = targetZdo.m_uid;
            // This also returns false, because the ownership change only shows up on a later call
            // through the IsOwner check above.
            if (ZNet.instance.IsServer()) { HandleServerRequest(ZDOMan.GetSessionID(), workerId, targetId, objectType, requester); return false; }
            var serverPeer = ZNet.instance.GetServerPeer(); if (serverPeer == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer.m_uid, OwnershipRPC, workerId, targetId, (int)objectType, requester);
            return false;
        }
        private static void HandleServerRequest(long sender, ZDOID workerId, ZDOID targetId, WorkerWorldObjectType objectType, long requesterOwnerId)
        {
            if (!ZNet.instance.IsServer()) return;
            var workerZdo = ZDOMan.instance.GetZDO(workerId); if (workerZdo == null || !workerZdo.IsValid()) return;
            // The sender must be the requester and must own the worker, so one peer cannot claim
            // objects for another peer's worker.
            if (workerZdo.GetOwner() != requesterOwnerId || sender != requesterOwnerId) return;
            var targetZdo = ZDOMan.instance.GetZDO(targetId); if (targetZdo == null || !targetZdo.IsValid()) return;
            long owner = targetZdo.GetOwner(); if (owner == requesterOwnerId) return;
            if (owner == ZDOMan.GetSessionID()) HandleAtCurrentOwner(workerId, targetId, objectType, requesterOwnerId);
            else ZRoutedRpc.instance.InvokeRoutedRPC(owner, OwnershipRPC, workerId, targetId, (int)objectType, requesterOwnerId);
        }
        private static void RPC_RequestWorldObjectOwnership(long sender, ZDOID workerId, ZDOID targetId, int objectTypeValue, long requesterOwnerId)
        {
            var objectType = (WorkerWorldObjectType)objectTypeValue;
            if (ZNet.instance.IsServer()) { HandleServerRequest(sender, workerId, targetId, objectType, requesterOwnerId); return; }
            // A client accepts this RPC only when the server forwarded it.
            var serverPeer = ZNet.instance.GetServerPeer(); if (serverPeer == null || sender != serverPeer.m_uid) return;
            HandleAtCurrentOwner(workerId, targetId, objectType, requesterOwnerId);
        }
        private static void HandleAtCurrentOwner(ZDOID workerId, ZDOID targetId, WorkerWorldObjectType objectType, long requesterOwnerId)
        {
            var workerZdo = ZDOMan.instance.GetZDO(workerId); var targetZdo = ZDOMan.instance.GetZDO(targetId);
            if (workerZdo == null || !workerZdo.IsValid() || targetZdo == null || !targetZdo.IsValid()) return;
            // Both owners are checked again because they may have changed while the RPC was in
            // transit.
            if (workerZdo.GetOwner() != requesterOwnerId || targetZdo.GetOwner() != ZDOMan.GetSessionID()) return;
            var go = ZNetScene.instance.FindInstance(targetId); if (go == null) return;
            // The object or one of its children must carry the component for the requested type;
            // any other type is refused.
            bool valid = objectType switch { WorkerWorldObjectType.Container => go.GetComponent<Container>() != null || go.GetComponentInChildren<Container>() != null, WorkerWorldObjectType.Smelter => go.GetComponent<Smelter>() != null || go.GetComponentInChildren<Smelter>() != null, WorkerWorldObjectType.Fireplace => go.GetComponent<Fireplace>() != null || go.GetComponentInChildren<Fireplace>() != null, WorkerWorldObjectType.WearNTear => go.GetComponent<WearNTear>() != null || go.GetComponentInChildren<WearNTear>() != null, _ => false };
            if (!valid) return;
            ZDOMan.instance.ForceSendZDO(requesterOwnerId, targetId);
            targetZdo.SetOwner(requesterOwnerId);
        }
        /// <summary>
        /// The RPC is registered when the game starts, so each peer can receive it under the same
        /// name.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterRPCPatch { [HarmonyLib.HarmonyPostfix] private static void Postfix() { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<ZDOID, ZDOID, int, long>(OwnershipRPC, RPC_RequestWorldObjectOwnership); } }
    }
}
