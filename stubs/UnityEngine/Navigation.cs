// Stand-in for UnityEngine.AI (navigation): the whole floor (the plane y = 0) is walkable, so every path is a straight, complete line.
namespace UnityEngine.AI {
public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public struct NavMeshHit {
    public Vector3 position { get; set; }
}

public sealed class NavMeshPath {
    internal Vector3[] m_Corners = new Vector3[0];
    public Vector3[] corners => (Vector3[])m_Corners.Clone();
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

    public void ClearCorners() {
        m_Corners = new Vector3[0];
        status = NavMeshPathStatus.PathInvalid;
    }

    internal void SetStraight(Vector3 from, Vector3 to) {
        m_Corners = new[] { from, to };
        status = NavMeshPathStatus.PathComplete;
    }
}

public static class NavMesh {
    public const int AllAreas = -1;
    // The single area, "Walkable", is area 0.
    const int WalkableMask = 1;

    // The walkable floor is the plane y = 0: a point within maxDistance of it is placed straight onto it.
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) {
        float distance = Mathf.Abs(sourcePosition.y);
        bool ok = (areaMask & WalkableMask) != 0 && distance <= maxDistance;
        hit = ok ? new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) }
                 : new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity) };
        return ok;
    }

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) {
        path.ClearCorners();
        if ((areaMask & WalkableMask) == 0) return false;
        path.SetStraight(sourcePosition, targetPosition);
        return true;
    }
}

/// <summary>
/// The empty class blocks and carves nothing, unlike Unity's obstacle, which agents steer around;
/// here paths and movement pass straight through it.
/// </summary>
public sealed class NavMeshObstacle : Behaviour {
}

// Moves toward its destination in its Update (run by the frame loop), turning toward its motion.
public sealed class NavMeshAgent : Behaviour {
    readonly NavMeshPath m_Path = new NavMeshPath();
    int m_Corner;
    bool m_HasPath;

    public float speed { get; set; } = 3.5f;
    public float acceleration { get; set; } = 8f;
    public float angularSpeed { get; set; } = 120f;
    public float stoppingDistance { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; }
    public float baseOffset { get; set; }
    public int areaMask { get; set; } = NavMesh.AllAreas;
    public bool autoBraking { get; set; } = true;
    public bool autoTraverseOffMeshLink { get; set; }
    public bool updateRotation { get; set; } = true;
    public bool isStopped { get; set; }
    public Vector3 velocity { get; set; }

    /// <summary>
    /// Unity counts an agent only when it is bound to a navigation mesh, while here any enabled
    /// agent whose object is active counts, at any height. Warp runs the same check and then moves
    /// the agent to any point.
    /// </summary>
    public bool isOnNavMesh => this != null && enabled && gameObject.activeInHierarchy;
    /// <summary>
    /// This is fixed at false because SetDestination builds its straight path at once; in Unity the
    /// path is computed later, and this reads true until then.
    /// </summary>
    public bool pathPending => false;
    public bool hasPath => isOnNavMesh && m_HasPath;
    public NavMeshPathStatus pathStatus => m_HasPath ? m_Path.status : NavMeshPathStatus.PathComplete;

    public Vector3 nextPosition {
        get => AgentPosition;
        set => transform.position = value + Vector3.up * baseOffset;
    }

    public float remainingDistance => m_HasPath ? RemainingFrom(AgentPosition) : 0f;

    public Vector3 desiredVelocity {
        get {
            if (!m_HasPath || isStopped || remainingDistance <= stoppingDistance) return Vector3.zero;
            Vector3 to = m_Path.m_Corners[m_Corner] - AgentPosition;
            return to.sqrMagnitude > 1e-12f ? to.normalized * speed : Vector3.zero;
        }
    }

    // Where the agent stands on the floor.
    Vector3 AgentPosition => transform.position - Vector3.up * baseOffset;

    public bool SetDestination(Vector3 target) {
        if (!isOnNavMesh) return false;
        m_Path.SetStraight(AgentPosition, target);
        return Follow(target);
    }

    public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) {
        if (!isOnNavMesh) return false;
        return NavMesh.CalculatePath(AgentPosition, targetPosition, areaMask, path);
    }

    bool Follow(Vector3 target) {
        m_Corner = m_Path.m_Corners.Length > 1 ? 1 : 0;
        m_HasPath = true;
        return true;
    }

    public void ResetPath() {
        m_HasPath = false;
        m_Path.ClearCorners();
        m_Corner = 0;
    }

    public bool Warp(Vector3 newPosition) {
        if (this == null || !enabled || !gameObject.activeInHierarchy) return false;
        ResetPath();
        velocity = Vector3.zero;
        transform.position = newPosition + Vector3.up * baseOffset;
        return true;
    }

    /// <summary>
    /// The full offset, y included, is applied here, while Unity keeps a moved agent on the mesh
    /// surface.
    /// </summary>
    public void Move(Vector3 offset) {
        if (!isOnNavMesh) return;
        nextPosition = AgentPosition + offset;
    }

    // A disabled agent leaves the navigation system and loses its path.
    void OnDisable() {
        ResetPath();
        velocity = Vector3.zero;
    }

    void Update() {
        if (!isOnNavMesh) return;
        float dt = Time.deltaTime;
        if (m_HasPath && RemainingFrom(AgentPosition) < 1e-5f) ResetPath();
        float travel = m_HasPath ? RemainingFrom(AgentPosition) - stoppingDistance : 0f;
        if (isStopped || dt <= 0f || travel <= 0f) {
            velocity = Vector3.zero;
            return;
        }
        float current = Mathf.Min(speed, velocity.magnitude + acceleration * dt);
        if (autoBraking) current = Mathf.Min(current, Mathf.Sqrt(2f * Mathf.Max(acceleration, 0f) * travel) + acceleration * dt);
        float budget = Mathf.Min(travel, Mathf.Max(0f, current) * dt);
        Vector3[] corners = m_Path.m_Corners;
        Vector3 start = AgentPosition, position = start;
        while (budget > 0f) {
            Vector3 to = corners[m_Corner] - position;
            float d = to.magnitude;
            if (d > budget) {
                position += to / d * budget;
                break;
            }
            position = corners[m_Corner];
            budget -= d;
            if (m_Corner == corners.Length - 1) break;
            m_Corner++;
        }
        velocity = (position - start) / dt;
        nextPosition = position;
        // An agent that has come all the way to its destination drops the path.
        if (m_Corner == corners.Length - 1 && (corners[m_Corner] - position).sqrMagnitude < 1e-10f) ResetPath();
        Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
        if (updateRotation && flat.sqrMagnitude > 1e-10f) {
            Quaternion look = Quaternion.LookRotation(flat);
            float angle = Quaternion.Angle(transform.rotation, look);
            transform.rotation = angle <= angularSpeed * dt ? look : Quaternion.Slerp(transform.rotation, look, angularSpeed * dt / angle);
        }
    }

    float RemainingFrom(Vector3 position) {
        Vector3[] c = m_Path.m_Corners;
        float d = Vector3.Distance(position, c[m_Corner]);
        for (int i = m_Corner + 1; i < c.Length; i++) d += Vector3.Distance(c[i - 1], c[i]);
        return d;
    }
}
}
