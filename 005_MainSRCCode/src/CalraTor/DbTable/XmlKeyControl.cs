using System;
using System.Threading;

namespace CalraTor
{
    [Serializable]
    internal class XmlKeyControl
    {   
        private static volatile XmlKeyControl instance;            
        private int keyCount;

        public static XmlKeyControl Instance
        {
            get 
            {
                if (instance == null)
                    instance = new XmlKeyControl();
                return instance;
            }
        }

        private XmlKeyControl() {}

        public virtual int NextKey { get { return Interlocked.Increment(ref keyCount); } }
    }
}
