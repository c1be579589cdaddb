// Stand-in for the Unity engine's physics joints (UnityEngine). Not the real engine: joints keep what is set, nothing is solved.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1 }

    public struct SoftJointLimit { public float limit { get; set; } public float contactDistance { get; set; } }
    public struct SoftJointLimitSpring { public float spring { get; set; } public float damper { get; set; } }
    public struct JointDrive { public float positionSpring { get; set; } public float positionDamper { get; set; } public float maximumForce { get; set; } }

    /// <summary>
    /// Setters here only store values; unlike Unity, no physics engine solves the joint, so it
    /// never constrains or moves connectedBody or this object.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive slerpDrive { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public JointProjectionMode projectionMode { get; set; }
    }

    /// <summary>
    /// Unlike Unity's HingeJoint, this has no motor, spring or limit members and never turns
    /// anything about axis.
    /// </summary>
    public class HingeJoint : Joint { }
}
