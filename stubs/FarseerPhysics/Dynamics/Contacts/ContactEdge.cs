// Replacement for Farseer's ContactEdge, written for Final Days from the game's calls: one entry of a
// body's doubly linked contact list.
namespace FarseerPhysics.Dynamics.Contacts
{
    public class ContactEdge
    {
        public Contact Contact;

        /// <summary>The body on the other side of the contact.</summary>
        public Body Other;

        public ContactEdge Prev;

        public ContactEdge Next;
    }
}
