/*
 * Holds one network adapter's interface type and physical address. The address array is copied
 * when stored and again for each public read, so the stored bytes can't be changed through a
 * caller's array.
 */
using System;

namespace Cymevo.Licensing
{
    public sealed class NetworkAdapterFacts
    {
        private readonly byte[] _physicalAddress;

        public NetworkAdapterFacts(int interfaceType, byte[] physicalAddress)
        {
            if (physicalAddress == null)
            {
                throw new ArgumentNullException(nameof(physicalAddress));
            }
            InterfaceType = interfaceType;
            _physicalAddress = (byte[])physicalAddress.Clone();
        }

        public int InterfaceType { get; }

        public byte[] CopyPhysicalAddress()
        {
            return (byte[])_physicalAddress.Clone();
        }

        /// <summary>
        /// Unlike CopyPhysicalAddress, this returns the stored array itself, so code in this
        /// assembly reads the bytes without making a copy.
        /// </summary>
        internal byte[] PhysicalAddress => _physicalAddress;
    }
}
