using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// The game root that the engine creates. It creates the game's parts, connects them and drives
    /// them each frame; the players' actions reach the parts through the properties below.
    /// </summary>
    public sealed class ValeguardGame : MonoBehaviour {
        /// <summary>Friendly model names, indexed by UnitKind.</summary>
        public static readonly string[] ModelNames = {
            "ShieldInfantry", "Ranger", "BombardCannon", "FrostMage", "DwarfEngineer", "Paladin", "Arbalest", "Alchemist",
            "MortarBattery", "WindrunnerSentinel", "Geomancer", "WyrmBane", "AetherColossus", "SunTemplar", "Sapper", "Oathblade",
            "DawnKnight", "Pikeman", "BattleCleric", "ScoutBrigade", "DwarfGyrocopter", "IronrootAncient", "TempestArchon" };
        /// <summary>The four commanders' colours: Amber, Azure, Jade, Violet.</summary>
        public static readonly Color[] OwnerColors = {
            new Color(1f, .72f, .2f), new Color(.25f, .6f, 1f), new Color(.3f, .85f, .45f), new Color(.68f, .4f, .95f) };

        public CouncilModel Council { get; private set; }
        public CanyonTerrain Map { get; private set; }
        public BattleSimulation Battle { get; private set; }
        public BattlePresentation Presentation { get; private set; }
        public CommandZonePresentation Zones { get; private set; }
        public RelaySession Relay { get; private set; }
        public OnlineCoordinator Online { get; private set; }
        /// <summary>The commander this screen belongs to.</summary>
        public int LocalCommander { get; set; }

        private void Awake() {
            Council = new CouncilModel();
            Zones = gameObject.AddComponent<CommandZonePresentation>();
            Relay = gameObject.AddComponent<RelaySession>();
            Map = gameObject.AddComponent<CanyonTerrain>();
            // High above the southern end of the valley, looking north over the whole battlefield.
            var view = new GameObject("Main Camera");
            view.transform.SetParent(transform, false);
            view.transform.localPosition = new Vector3(0f, 300f, -420f);
            view.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -300f, 380f));
            view.AddComponent<Camera>();
        }

        private void Start() {
            Map.Build();
            Battle = new BattleSimulation(Council, Map);
            Presentation = new BattlePresentation();
            FogOfWarPresentation.Exploration = Battle.Exploration;
            Zones.Initialize(Map, OwnerColors);
            Online = new OnlineCoordinator(Relay, Council, Battle);
            Online.Seated += commander => LocalCommander = commander;
            Presentation.SetSnapshotView(Online);
        }

        private void Update() {
            // During the War Council the valley shows its planning layer, forecasting the council's wave for its party.
            Map.SetPlanning(Council.Phase == Phase.Council);
            if (Council.Phase == Phase.Council) { Map.SetWave(Council.Wave); Map.SetForecastParty(Council.ActivePlayerCount); }
            // The wave begins once each time the council enters combat: a battle that is not running has ended its last wave.
            // A replica's wave comes from the host.
            if (Council.Phase == Phase.Combat && !Battle.Running && !Battle.Replica) Battle.Begin();
            Battle.Tick(Time.deltaTime);
            Online.Update();
        }

        private void LateUpdate() {
            Presentation.Render(Council, Map, Battle);
            Zones.Refresh(Council, LocalCommander);
        }
    }
}
