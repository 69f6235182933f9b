using System;
using System.Windows.Forms;

namespace animatedgifeditor
{
    public class NumericUpDownEx : NumericUpDown
    {
        public string Unit { get; set; }

        public NumericUpDownEx()
        {

        }

        public decimal ValueFromText
        {
            get
            {
                decimal result = 0;
                // The child at index 1 is cast to TextBox and parsed with the current culture,
                // without the unit, so "12 px" gives 12. Text that fails to parse returns Value.
                string text = ((TextBox)Controls[1]).Text;
                if (!string.IsNullOrEmpty(Unit))
                    text = text.Replace(Unit, string.Empty);
                if (!Decimal.TryParse(text, out result))
                {
                    result = Value;
                }
                
                return result;
            }
        }



        protected override void UpdateEditText()
        {
            if (string.IsNullOrEmpty(Unit))
            {
                Text = Value.ToString();
            }
            else
            {
                Text = Value + " " + Unit;
            }
        }
    }
}
