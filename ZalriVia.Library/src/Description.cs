/*
 * Attribute carrying the text ToDescription returns for an enum member.
 */
using System;

namespace ZalriVia
{
    public class Description : System.Attribute
    {
        public string Text;
        public Description(string text)
        {
            Text = text;
        }
    }
}
