using System;
using System.Windows.Controls;

namespace PhotoEffect
{
    public class MyHyperlinkButton : HyperlinkButton
    {
        // Navigates to NavigateUri (in TargetName) as a user's click on the link would.
        public void ClickMe()
        {
            base.OnClick();
        }
    }
}
