/*
 * View model for the Contact page, holding only its display name.
 */
namespace Talrizo.RCM.ViewModels;

public class Contact : ViewModelBase
{
       public override void Dispose()
    {
    }

    public Contact()
    {
        Name = "Contact";
    }
}
