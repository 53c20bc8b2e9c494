namespace Belvidex.Applications.Brileren.Api.Areas.HelpPage
{
    /// <summary>
    /// A sample that is shown on the help page as plain text.
    /// </summary>
    public class TextSample
    {
        public TextSample(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        /// <summary>
        /// Returns the raw text, so a view that prints the sample shows the text itself.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }
}
