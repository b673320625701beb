// Stand-in for the engine's HD render pipeline: a decal projector that keeps its material and
// settings, and material validation that accepts.
namespace UnityEngine.Rendering.HighDefinition
{
  public class DecalProjector : Behaviour
  {
    public Material material;
    public Vector2 uvScale = Vector2.one;
    public Vector2 uvBias;
    public float fadeFactor = 1f;
  }

  public static class HDMaterial
  {
    public static bool ValidateMaterial(Material material) => material != null;
  }
}
