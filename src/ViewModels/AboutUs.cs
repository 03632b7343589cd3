/*
 * View model for the About us page, holding only its display name.
 */
namespace Talrizo.RCM.ViewModels;

public class AboutUs : ViewModelBase
{
    public override void Dispose()
    {
    }

    public AboutUs()
    {
        Name = "About us";
    }

}
