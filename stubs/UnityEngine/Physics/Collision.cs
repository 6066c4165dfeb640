// Stand-in for the Unity engine: collision reports (Collision, ContactPoint, RaycastHit).
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Separation;
        internal Collider m_ThisCollider;
        internal Collider m_OtherCollider;

        public Vector3 point
        {
            get { return m_Point; }
        }

        // Points away from the other collider, toward the one receiving the message.
        public Vector3 normal
        {
            get { return m_Normal; }
        }
    }

    public class Collision
    {
        internal Collider m_Collider;
        /// <summary>
        /// Unity's Collision also has relativeVelocity, gameObject and contacts properties, which
        /// this stub lacks, so the stored relative velocity cannot be read from outside.
        /// </summary>
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        // The other collider.
        public Collider collider
        {
            get { return m_Collider; }
        }

        public int contactCount
        {
            get { return m_Contacts.Length; }
        }

        public ContactPoint GetContact(int index)
        {
            return m_Contacts[index];
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Collider collider
        {
            get { return m_Collider; }
        }

        public Vector3 point
        {
            get { return m_Point; }
            set { m_Point = value; }
        }

        public Vector3 normal
        {
            get { return m_Normal; }
            set { m_Normal = value; }
        }

        public float distance
        {
            get { return m_Distance; }
            set { m_Distance = value; }
        }
    }
}
