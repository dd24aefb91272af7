// Stand-in of the ComponentArt chart renderer: no picture is drawn; it shows its titles and, for
// each x value, the y value it was given, with a plain bar.
using System;
using System.Collections;
using System.Drawing;
using System.Web;
using System.Web.UI;

namespace ComponentArt.Charting
{
	public class WebChart : Control
	{
		private ArrayList m_titles = new ArrayList();
		private Hashtable m_values = new Hashtable();

		public ArrayList Titles
		{
			get { return m_titles; }
		}

		public void DefineValue(string name, IEnumerable values)
		{
			m_values[name] = new ArrayList((ICollection)values);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div id=\"{0}\" class=\"chart\">", ClientID);
			foreach (ChartTitle title in m_titles)
				writer.Write("<div style=\"font-family:{0};font-size:{1}pt\">{2}</div>", title.Font.Name, title.Font.Size, HttpUtility.HtmlEncode(title.Text));
			ArrayList x = (ArrayList)m_values["x"] ?? new ArrayList();
			ArrayList y = (ArrayList)m_values["y"] ?? new ArrayList();
			double max = 1;
			foreach (object value in y)
				max = Math.Max(max, Convert.ToDouble(value));
			writer.Write("<table>");
			for (int i = 0; i < x.Count && i < y.Count; i++)
				writer.Write("<tr><td>{0}</td><td><div style=\"background:#4a7ebb;height:12px;width:{1}px\"></div></td><td>{2}</td></tr>",
					HttpUtility.HtmlEncode(x[i].ToString()), (int)(200 * Convert.ToDouble(y[i]) / max), y[i]);
			writer.Write("</table></div>");
		}
	}

	public class ChartTitle
	{
		private string m_text;

		public ChartTitle(string text)
		{
			m_text = text;
		}

		public string Text
		{
			get { return m_text; }
		}

		public Font Font { get; set; }
	}
}
