namespace RallaTia.App;

/// <summary>a view told each time the navigation shows it, with the parameter of that navigation</summary>
public interface INavigable
{
    void OnNavigatedTo(object? parameter);
}
