// Stand-in for the PKCS#11 wrapper Net.Sf.Pkcs11 used by FormDane.PobierzObiekty: only the members it
// calls, each handed on to Pkcs11Interop, which loads the PKCS#11 module named by path and does the work.
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Sf.Pkcs11.Objects;

namespace Net.Sf.Pkcs11
{
    public class Module
    {
        private static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private readonly string path;
        private IPkcs11Library library;

        private Module(string path)
        {
            this.path = path;
        }

        public static Module GetInstance(string path)
        {
            return new Module(path);
        }

        public void Initialize()
        {
            library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded);
        }

        public Info GetInfo()
        {
            return new Info(library.GetInfo());
        }

        public Slot[] GetSlotList(bool tokenPresent)
        {
            List<Slot> slots = new List<Slot>();
            foreach (ISlot slot in library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent))
                slots.Add(new Slot(slot));
            return slots.ToArray();
        }

        public void Finalize_()
        {
            library.Dispose();
        }
    }

    public class Info
    {
        public readonly ILibraryInfo LibraryInfo;

        internal Info(ILibraryInfo info)
        {
            LibraryInfo = info;
        }
    }

    public class Slot
    {
        private readonly ISlot slot;

        internal Slot(ISlot slot)
        {
            this.slot = slot;
        }

        public SlotInfo SlotInfo
        {
            get { return new SlotInfo(slot.GetSlotInfo()); }
        }

        public Token Token
        {
            get { return SlotInfo.IsTokenPresent ? new Token(slot) : null; }
        }
    }

    public class SlotInfo
    {
        private readonly ISlotInfo info;

        internal SlotInfo(ISlotInfo info)
        {
            this.info = info;
        }

        public bool IsTokenPresent
        {
            get { return info.SlotFlags.TokenPresent; }
        }
    }

    public class Token
    {
        private readonly ISlot slot;

        internal Token(ISlot slot)
        {
            this.slot = slot;
        }

        public TokenInfo TokenInfo
        {
            get { return new TokenInfo(slot.GetTokenInfo()); }
        }

        public Session OpenSession(bool readWrite)
        {
            return new Session(slot.OpenSession(readWrite ? SessionType.ReadWrite : SessionType.ReadOnly));
        }
    }

    public class TokenInfo
    {
        private readonly ITokenInfo info;

        internal TokenInfo(ITokenInfo info)
        {
            this.info = info;
        }

        public string Label
        {
            get { return info.Label; }
        }
    }

    public class Session : System.IDisposable
    {
        private readonly ISession session;

        internal Session(ISession session)
        {
            this.session = session;
        }

        public void FindObjectsInit(P11Attribute[] template)
        {
            List<IObjectAttribute> attributes = new List<IObjectAttribute>();
            if (template != null)
                foreach (P11Attribute a in template)
                    attributes.Add(a.ObjectAttribute);
            session.FindObjectsInit(attributes);
        }

        public P11Object[] FindObjects(int maxCount)
        {
            List<P11Object> objects = new List<P11Object>();
            foreach (IObjectHandle handle in session.FindObjects(maxCount))
                objects.Add(new P11Object(handle));
            return objects.ToArray();
        }

        public void FindObjectsFinal()
        {
            session.FindObjectsFinal();
        }

        public void Dispose()
        {
            session.Dispose();
        }
    }
}

namespace Net.Sf.Pkcs11.Objects
{
    public class P11Object
    {
        public readonly IObjectHandle Handle;

        internal P11Object(IObjectHandle handle)
        {
            Handle = handle;
        }
    }

    public class P11Attribute
    {
        internal IObjectAttribute ObjectAttribute;
    }

    public class CharArrayAttribute : P11Attribute
    {
        private static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();

        public CharArrayAttribute(Net.Pkcs11Interop.Common.CKA type)
        {
            ObjectAttribute = factories.ObjectAttributeFactory.Create(type);
        }
    }
}

namespace Net.Sf.Pkcs11.Wrapper
{
    public static class CKA
    {
        public const Net.Pkcs11Interop.Common.CKA ID = Net.Pkcs11Interop.Common.CKA.CKA_ID;
    }
}
