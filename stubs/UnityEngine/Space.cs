// Stand-in for the Unity engine's scene space: Transform with its parent chain (position and
// rotation, no scale), Camera rays, box colliders with Physics raycasts, and renderers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
  public class Transform : Component
  {
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Transform parent
    {
      get => parentTransform;
      set => SetParent(value, true);
    }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
      Vector3 worldPosition = position;
      Quaternion worldRotation = rotation;
      parentTransform?.children.Remove(this);
      parentTransform = newParent;
      newParent?.children.Add(this);
      if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
    }

    public Vector3 position
    {
      get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
      set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
      get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
      set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

    public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
    {
      position = worldPosition;
      rotation = worldRotation;
    }

    public void SetLocalPositionAndRotation(Vector3 newLocalPosition, Quaternion newLocalRotation)
    {
      localPosition = newLocalPosition;
      localRotation = newLocalRotation;
    }

    public bool IsChildOf(Transform ancestor)
    {
      for (var at = this; at is not null; at = at.parentTransform)
        if (at == ancestor) return true;
      return false;
    }
  }

  public class Camera : Behaviour
  {
    public float fieldOfView = 60f;
    /// <summary>
    /// This is a fixed value here. Unity derives the aspect from the screen or target size unless
    /// it is set.
    /// </summary>
    public float aspect = 16f / 9f;

    /// <summary>
    /// A ray from the camera through a viewport point: (0, 0) bottom left, (1, 1) top right.
    /// </summary>
    public Ray ViewportPointToRay(Vector3 position)
    {
      float halfHeight = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
      var local = new Vector3((position.x * 2f - 1f) * halfHeight * aspect, (position.y * 2f - 1f) * halfHeight, 1f);
      return new Ray(transform.position, transform.rotation * local);
    }
  }

  public struct Ray
  {
    public Vector3 origin, direction;

    public Ray(Vector3 origin, Vector3 direction)
    {
      this.origin = origin;
      this.direction = direction.normalized;
    }

    public Vector3 GetPoint(float distance) => origin + direction * distance;
  }

  public struct RaycastHit
  {
    public Collider collider;
    public Vector3 point;
    public float distance;
  }

  public enum QueryTriggerInteraction
  {
    UseGlobal,
    Ignore,
    Collide
  }

  public class Collider : Component
  {
    public bool enabled = true;
  }

  public class BoxCollider : Collider
  {
    public Vector3 center;
    public Vector3 size = new(1f, 1f, 1f);
  }

  public static class Physics
  {
    /// <summary>
    /// Tests the ray against every active box collider on the masked layers, in each box's local
    /// space, and fills the hits that lie within maxDistance.
    /// </summary>
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
      int count = 0;
      foreach (var gameObject in EngineLoop.objects)
      {
        if (count == results.Length) break;
        if (!gameObject.activeInHierarchy || (layerMask & 1 << gameObject.layer) == 0) continue;
        foreach (var component in gameObject.components)
        {
          if (component is not BoxCollider { enabled: true } box || count == results.Length) continue;
          var inverse = Quaternion.Inverse(box.transform.rotation);
          Vector3 origin = box.transform.InverseTransformPoint(ray.origin) - box.center, direction = inverse * ray.direction;
          if (!Slab(origin.x, direction.x, box.size.x, out float nearX, out float farX) ||
              !Slab(origin.y, direction.y, box.size.y, out float nearY, out float farY) ||
              !Slab(origin.z, direction.z, box.size.z, out float nearZ, out float farZ)) continue;
          // Clamping near to 0 makes a ray that starts inside a box hit it at distance 0. Unity's
          // raycasts do not detect a collider that contains the ray's origin.
          float near = MathF.Max(0f, MathF.Max(nearX, MathF.Max(nearY, nearZ))), far = MathF.Min(farX, MathF.Min(farY, farZ));
          if (near > far || near > maxDistance) continue;
          results[count++] = new RaycastHit { collider = box, point = ray.GetPoint(near), distance = near };
        }
      }
      return count;
    }

    private static bool Slab(float origin, float direction, float size, out float near, out float far)
    {
      float half = size / 2f;
      if (MathF.Abs(direction) < 1e-8f)
      {
        near = float.NegativeInfinity;
        far = float.PositiveInfinity;
        return MathF.Abs(origin) <= half;
      }
      float a = (-half - origin) / direction, b = (half - origin) / direction;
      near = MathF.Min(a, b);
      far = MathF.Max(a, b);
      return true;
    }
  }

  public class Renderer : Component
  {
    public bool enabled = true;
    public bool forceRenderingOff;
  }

  public class SkinnedMeshRenderer : Renderer
  {
  }
}
