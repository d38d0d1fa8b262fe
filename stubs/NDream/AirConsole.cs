// Replacement for the phone platform's Unity plugin (NDream.AirConsole.AirConsole): no server, no
// phones. The host connects phones and delivers their messages (a handler's throw is logged, as the
// engine logs a script's); what the game sends is kept per phone, persistent data lives in memory, ads
// never play and nobody is premium unless a test's own call says so.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace NDream.AirConsole
{
    public class AirConsole : MonoBehaviour
    {
        public static AirConsole instance;

        public event Action<string> onReady;
        public event Action<int> onConnect;
        public event Action<int> onDisconnect;
        public event Action<int, JToken> onMessage;
        public event Action<int, JToken> onCustomDeviceStateChange;
        public event Action<JToken> onPersistentDataLoaded;
        public event Action<int> onPremium;
        public event Action onAdShow;
        public event Action<bool> onAdComplete;
        public event Action onGameEnd;

        bool ready;
        readonly List<int> controllers = new List<int>();
        readonly HashSet<int> premium = new HashSet<int>();
        readonly Dictionary<string, JObject> store = new Dictionary<string, JObject>();
        readonly List<JObject> loads = new List<JObject>();
        readonly Dictionary<int, List<JToken>> sent = new Dictionary<int, List<JToken>>();

        /// <summary>Every custom device state the game set, oldest first.</summary>
        public readonly List<JToken> customDeviceStates = new List<JToken>();

        void Awake() { instance = this; }

        // Persistent data arrives a frame after it was asked for, as an answer from the server would.
        void Update()
        {
            var answers = loads.ToList();
            loads.Clear();
            foreach (JObject data in answers) onPersistentDataLoaded?.Invoke(data);
        }

        public bool IsAirConsoleUnityPluginReady() { return ready; }
        public List<int> GetControllerDeviceIds() { return controllers.ToList(); }
        public string GetUID(int device_id) { return "uid-" + device_id; }
        public void SetActivePlayers(int max_players) { }
        public void SetCustomDeviceState(object data) { customDeviceStates.Add(JToken.FromObject(data)); }
        public void Message(int to, object data) { SentTo(to).Add(JToken.FromObject(data)); }
        public void Broadcast(object data) { foreach (int id in controllers) Message(id, data); }

        public void StorePersistentData(string key, JToken value, string uid)
        {
            if (!store.ContainsKey(uid)) store[uid] = new JObject();
            store[uid][key] = value.DeepClone();
        }

        public void RequestPersistentData(List<string> uids)
        {
            var data = new JObject();
            foreach (string uid in uids)
                data[uid] = store.TryGetValue(uid, out JObject saved) ? saved.DeepClone() : new JObject();
            loads.Add(data);
        }

        public void ShowAd()
        {
            onAdShow?.Invoke();
            onAdComplete?.Invoke(false);
        }

        public bool IsPremium(int device_id) { return premium.Contains(device_id); }
        public List<int> GetPremiumDeviceIds() { return controllers.Where(premium.Contains).ToList(); }

        // ---- the host's side ----

        /// <summary>What the game sent this phone with Message or Broadcast, oldest first.</summary>
        public List<JToken> SentTo(int device_id)
        {
            if (!sent.ContainsKey(device_id)) sent[device_id] = new List<JToken>();
            return sent[device_id];
        }

        public void BecomeReady(string code)
        {
            ready = true;
            onReady?.Invoke(code);
        }

        public void Connect(int device_id)
        {
            controllers.Add(device_id);
            Hand(() => onConnect?.Invoke(device_id));
        }

        public void Disconnect(int device_id)
        {
            controllers.Remove(device_id);
            Hand(() => onDisconnect?.Invoke(device_id));
        }

        public void Deliver(int from, JToken data) { Hand(() => onMessage?.Invoke(from, data)); }

        // As the engine does with a script's callback: what a handler throws is logged and the session goes on.
        static void Hand(Action deliver)
        {
            try { deliver(); }
            catch (Exception e) { Engine.Threw(e); }
        }

        public void EndGame() { onGameEnd?.Invoke(); }

        /// <summary>For a test only: this phone has bought premium.</summary>
        public void MarkPremium(int device_id)
        {
            premium.Add(device_id);
            onPremium?.Invoke(device_id);
        }
    }
}
