/*
 * Pairs two Primitive values, From and To, with a SnapType; all three stay settable after
 * construction.
 */
using System;

namespace SMath.Controls
{
    public class SnapInfo
    {
        public Primitive From { get; set; }
        public Primitive To { get; set; }
        public SnapType Type { get; set; }
        /// <summary>
        /// Parameters share the property names, so the this. prefix is what makes each assignment
        /// reach the property.
        /// </summary>
        public SnapInfo(Primitive From, Primitive To, SnapType Type)
        {
            this.From = From;
            this.To = To;
            this.Type = Type;
        }
    }
}
