/*
 * Holds a key of any type alongside display text; ToString returns only the text, and the KeyAs
 * properties convert the stored key on each read.
 */
using System;

namespace TALBEREL
{
    public class ValuePair
    {
        public object Key = string.Empty;
        public string Text = string.Empty;

        public ValuePair() { }
        public ValuePair(object key, string text) { this.Key = key; this.Text = text; }
        public ValuePair(string textAndKey) { this.Key = textAndKey; this.Text = textAndKey; }
        public ValuePair(string key, string text) { this.Key = key; this.Text = text; }
        public ValuePair(int key, string text)
        {
            this.Key = key;
            this.Text = text;
        }
        public ValuePair(double key, string text)
        {
            this.Key = key;
            this.Text = text;
        }

        /// <summary>
        /// Convert.ToInt32 throws when the key cannot be converted, for example a non-numeric
        /// string.
        /// </summary>
        public int KeyAsInt { get { return Convert.ToInt32(Key); } }
        public string KeyAsString { get { return Key.ToString(); } }
        public double KeyAsDouble { get { return Convert.ToDouble(Key); } }     

        public override string ToString() { return this.Text; }
    }
}
