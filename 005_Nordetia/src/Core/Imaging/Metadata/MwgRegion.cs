/*
 * Pairs a name and type string with an MwgArea that places the region. No field is initialized, so
 * Name, Type and Area stay null until set. Code that reads Area.X on an unset region gets a
 * NullReferenceException.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Imaging.Metadata
{
    public class MwgRegion
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _name;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _type;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private MwgArea _area;

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _name;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _name = value;
        }

        public string Type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _type;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _type = value;
        }

        public MwgArea Area
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _area;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _area = value;
        }
    }
}
