/*
 * Declares an empty marker attribute and an interface for controls that supply a mail body string
 * and expose a read-only title.
 */
namespace SyteRel.Core.Web 
{
	using System;

	/// <summary>
	/// Summary description for TextMailSourceAttribute.
	/// </summary>
	public class TextMailSourceAttribute : System.Attribute
	{
		public TextMailSourceAttribute()
		{
		}
	}

    public interface IMailSourceControl {
        string                  GetMailBody();
        
        string                  Title 
                                {
                                    get;
                                }
    }
}
