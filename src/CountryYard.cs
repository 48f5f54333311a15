using UnityEngine;

namespace Brickwork
{
    // The yard the workshop stands in: grass, the foundation under the walls, a low sun and one
    // tree off the north-west corner.
    public static class CountryYard
    {
        public static void Create()
        {
            // The grass top is at 0, under the lowest spare brick (0.04 - 0.065 / 2 = 0.0075).
            WorkshopArt.Box("Ground", new Vector3(0, -0.05f, 0), new Vector3(40, 0.1f, 40), WorkshopArt.Lit("Grass", new Color(0.35f, 0.46f, 0.24f), 0.95f));
            // The foundation is the outline's 4 by 3 base, its top at 0.22 under the first course.
            WorkshopArt.Box("Foundation", new Vector3(0, 0.11f, 0), new Vector3(4f, 0.22f, 3f), WorkshopArt.Lit("Foundation stone", new Color(0.55f, 0.54f, 0.5f), 0.9f));
            Light sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional; sun.intensity = 1.2f;
            sun.transform.rotation = Quaternion.Euler(45, -30, 0);
            // 4 m west of the house and 2.5 m north of it, inside the tree view that looks at
            // (-1.4, 2.0, 1.0) from 15 m.
            var tree = new GameObject("Tree");
            tree.transform.position = new Vector3(-6, 0, 4);
            WorkshopArt.Box("Trunk", new Vector3(-6, 1.2f, 4), new Vector3(0.3f, 2.4f, 0.3f), WorkshopArt.Lit("Bark", new Color(0.33f, 0.24f, 0.16f), 0.95f), tree.transform);
            WorkshopArt.Box("Crown", new Vector3(-6, 3.3f, 4), new Vector3(2.4f, 2.2f, 2.4f), WorkshopArt.Lit("Leaves", new Color(0.24f, 0.42f, 0.2f), 0.9f), tree.transform);
        }
    }
}
