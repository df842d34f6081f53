namespace TorveTra.Core;

/// <summary>
/// The words on one title card.
/// </summary>
/// <param name="Role">What kind of card this is.</param>
/// <param name="Title">Set large.</param>
/// <param name="Subtitle">Set small, under the title.</param>
/// <param name="Length">How long the card lasts.</param>
/// <param name="Action">What a viewer does next.</param>
/// <param name="ActionColor">The color of the action.</param>
public record TitleCardContent(CardRole Role, string Title, string Subtitle,
     double Length, string Action, RGBA ActionColor);
