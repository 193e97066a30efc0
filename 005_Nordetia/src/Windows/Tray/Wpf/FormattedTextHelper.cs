using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace Nordetia.Windows.Tray.Wpf
{
    /// <summary>
    /// Specifies an attached property that can be used to provide a WPF Paragraph element with text that can include HTML formatting.
    /// </summary>
    public static class FormattedTextHelper
    {
        /// <summary>
        /// Identifies the FormattedText dependency property.
        /// </summary>
        public static readonly DependencyProperty FormattedTextProperty = DependencyProperty.RegisterAttached("FormattedText", typeof(string), typeof(FormattedTextHelper),
            new UIPropertyMetadata(String.Empty, OnFormattedTextChanged));



        /// <summary>
        /// Gets the value of property FormattedText.
        /// </summary>
        /// <param name="obj">Class to get the property value from.</param>
        /// <returns>Returns the value of the property.</returns>
        public static string GetFormattedText(DependencyObject obj)
        {
            return (string)obj.GetValue(FormattedTextProperty);
        }

        /// <summary>
        /// Sets the value of property FormattedText.
        /// </summary>
        /// <param name="obj">Class to set the property value on.</param>
        /// <param name="value">Value to set the property to.</param>
        public static void SetFormattedText(DependencyObject obj, string value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }



        /// <summary>
        /// Called when the value of property FormattedText has been changed.
        /// </summary>
        /// <param name="obj">Paragraph element used to display the formatted text.</param>
        /// <param name="args">Information regarding the property value change.</param>
        private static void OnFormattedTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var html = args.NewValue as string;
            var paragraph = obj as Paragraph;
            if (paragraph != null)
            {
                // Inlines are cleared first, so each change of the property replaces whatever
                // the paragraph already shows.
                paragraph.Inlines.Clear();
                paragraph.Inlines.Add(GetInlineElementsFromString(html));
            }
        }



        /// <summary>
        /// Returns an array of WPF inline elements that provide an equivalent display of the passed in string which formats that string using HTML tags.
        /// </summary>
        /// <param name="s">String that contains HTML tags used to format it.</param>
        /// <returns>Returns an array of WPF inline elements that provide an equivalent display of the passed in string.</returns>
        private static Inline GetInlineElementsFromString(string s)
        {
            // A one-element result is either a single tag pair spanning the whole string or plain
            // text with no complete tag, so it is unwrapped here instead of recursing again.
            string[] parts = ParseString(s);
            if (parts.Length == 1)
            {
                // parts.Length is 1, so we either have a single inline element or a contiguous string, either way return string part and not parsed formatting tags.
                var part = parts[0];
                string tag;
                int start, end;
                if (TryGetElementTags(part, out tag, out start, out end))
                {
                    int tagLength = tag.Length;
                    // For a tag pair the inner text is the part minus the opening tag and the
                    // closing tag, which is one character longer; for "<b>hi</b>" that is
                    // Substring(3, 9 - 1 - 6), giving "hi".
                    string text = tagLength == end - start ? null : part.Substring(tag.Length, part.Length - 1 - tag.Length * 2);
                    // Only b, i, u and br are turned into WPF elements; any other tag pair is
                    // shown as literal text including its tags.
                    switch (tag)
                    {
                        case "<b>":
                            return new Bold(GetInlineElementsFromString(text));
                        case "<i>":
                            return new Italic(GetInlineElementsFromString(text));
                        case "<u>":
                            return new Underline(GetInlineElementsFromString(text));
                        case "<br>":
                        case "<br/>":
                        case "<br />":
                            return new LineBreak();
                        default:
                            return new Run(part);
                    }
                }
                else
                {
                    return new Run(part);
                }
            }
            else
            {
                var span = new Span();
                foreach (string part in parts)
                {
                    span.Inlines.Add(GetInlineElementsFromString(part));
                }
                return span;
            }
        }

        /// <summary>
        /// Tries to find matching HTML element tag.
        /// </summary>
        private static bool TryGetElementTags(string s, out string tag, out int start, out int end)
        {
            tag = null;
            end = -1;
            // Only the first "<" and the first ">" after it are used, so the tag found is always
            // the earliest one in the string.
            start = s.IndexOf("<");
            int tmp = s.IndexOf(">", Math.Max(start, 0));

            if (start < 0)
            {
                return false;
            }
            if (tmp < 0)
            {
                return false;
            }
            tag = s.Substring(start, tmp - start + 1);
            // A self-closing tag such as "<br/>" has no closing partner and ends right after
            // itself.
            if (tag.EndsWith("/>") || tag == "<br>")
            {
                end = start + tag.Length;
                return true;
            }
            // The closing tag is built by inserting "/" after "<", so "<b>" pairs with "</b>";
            // tags carrying attributes still pair only with an identical text.
            string closingTag = tag.Insert(1, "/");
            int count = 0;
            int tagindex = -1;
            int closingTagIndex = -1;
            int index = 0;
            do
            {
                tagindex = s.IndexOf(tag, index);
                closingTagIndex = s.IndexOf(closingTag, index);

                // Nested openings of the same tag raise the count and each closing lowers it, so
                // the loop stops at the closing tag that balances the first opening.
                if (tagindex >= 0 && tagindex < closingTagIndex)
                {
                    count++;
                    index = tagindex + tag.Length;
                }
                else if (closingTagIndex >= 0 && count > 0)
                {
                    count--;
                    index = closingTagIndex + closingTag.Length;

                }
                else
                {
                    // An unmatched or misordered tag makes the whole remainder be treated as plain
                    // text.
                    return false;
                }

            } while (count > 0);
            end = index;
            return true;
        }

        /// <summary>
        /// Parses a formatted string as HTML.
        /// </summary>
        /// <param name="s">String that has HTML tags.</param>
        /// <returns>Returns an array of strings parsed from the passed in parameter.</returns>
        private static string[] ParseString(string s)
        {
            var list = new List<string>();
            // A null or empty input yields no parts at all.
            while (!String.IsNullOrEmpty(s))
            {
                string tag;
                int start, end;

                if (TryGetElementTags(s, out tag, out start, out end))
                {
                    // Text before the first tag becomes its own part, so "a<b>c</b>" splits into
                    // "a" and "<b>c</b>".
                    if (start > 0)
                    {
                        list.Add(s.Substring(0, start));
                    }
                    list.Add(s.Substring(start, end - start));
                    s = s.Substring(end);
                }
                else
                {
                    list.Add(s);
                    s = null;
                }
            }
            return list.ToArray();
        }
    }
}
