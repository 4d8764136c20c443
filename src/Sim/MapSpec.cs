namespace FluxWar.Sim
{
    /// Map shapes; values are also indices into MapSpec.Layouts (App and Room use either).
    public enum MapLayout { Desert, Archipelago, Spine, Mesa, Canyon }

    /// How much ore the map holds.
    public enum Richness { Sparse, Normal, Rich }

    /// What the host picks for a match: the shape and the ore. Terrain derives the rest.
    public sealed class MapSpec
    {
        public MapLayout Layout = MapLayout.Desert;
        public Richness Richness = Richness.Normal;

        public static readonly MapLayout[] Layouts = { MapLayout.Desert, MapLayout.Archipelago, MapLayout.Spine, MapLayout.Mesa, MapLayout.Canyon };

        public static string Name(MapLayout layout) => layout.ToString();

        public static string Blurb(MapLayout layout)
        {
            switch (layout)
            {
                case MapLayout.Desert: return "Open dunes and a few rocky outcrops: armies meet anywhere.";
                case MapLayout.Archipelago: return "Every base on its own island. Cross the sea with hover and air.";
                case MapLayout.Spine: return "A high ridge splits the map; two passes cross it.";
                case MapLayout.Mesa: return "Plateaus ringed by cliffs, reached by ramps. Hold the high ground.";
                default: return "A high plain cut by gorges, crossed only at the fords and the centre.";
            }
        }

        /// The lobby listing's map text.
        public string Describe() => $"{Name(Layout)} · {Richness} ore";
    }
}
