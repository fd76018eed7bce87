/*
 * An abstract test of whether a key pair matches; subclasses supply the rule through Matches.
 */
using System; using System.ComponentModel; using System.IO; using System.Collections.Generic; using System.Collections; using System.Text; using System.Diagnostics;

namespace Pipes
{
    internal abstract class PacketFilter
    {
        public abstract bool Matches(KeyPair key);
        protected PacketFilter()
        { }
    }
}
