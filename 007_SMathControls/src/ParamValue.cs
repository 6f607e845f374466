using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Controls
{
    public class ParamValue
    {
        public TNumber Value { get; set; }
        public MItem Units { get; set; }

        public int SelectedUnitIndex;

        public ParamValue(TNumber Value, MItem Units)
        {
            this.Value = Value;
            this.Units = Units;

            this.SelectedUnitIndex = -1;
        }

        /// <summary>
        /// The number is multiplied by a unit-carrying TNumber, which attaches this.Units to the
        /// result.
        /// </summary>
        public TNumber ToValue()
        {
            var dimenValue = new TNumber();
            dimenValue.obj.Units = this.Units;

            return this.Value * dimenValue;              
        }

        public double ToDouble()
        {
            return this.Value.obj.ToDouble();
        }
    }
}
