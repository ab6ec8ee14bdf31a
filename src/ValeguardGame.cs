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

        private void Awake() {
            Council = new CouncilModel();
            Relay = gameObject.AddComponent<RelaySession>();
        }

        private void Start() {
            Presentation = new BattlePresentation();
            FogOfWarPresentation.Exploration = Battle.Exploration;
        }

        private void Update() {
        }

        private void LateUpdate() {
            Presentation.Render(Council, Map, Battle);
        }
    }
}
