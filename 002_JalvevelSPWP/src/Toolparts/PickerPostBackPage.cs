/*
 * Handles page postbacks whose argument is a comma-separated list: when the first token is
 * "PICKER", the second token is split on '§' into names, with empty entries dropped.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
namespace Jalvevel.SP.WP.Toolparts
{
    public class PickerPostBackPage : Page, IPostBackEventHandler
    {


        public void RaisePostBackEvent(string eventArgument)
        {
            // Only the first token picks the case and any other value is ignored; a "PICKER"
            // argument with no comma has no second token and throws when it is read.
            string[] eventArgs = eventArgument.Split(',');
            switch (eventArgs[0].Trim())
            {
                case "PICKER":
                    PickerParameterParser(eventArgs[1]);
                    break;
            }
        }

        private void PickerParameterParser(string pickerParams)
        {
            string[] FileNames =
             pickerParams.Split(new Char[] { '§' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
