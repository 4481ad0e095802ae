/*
 * Declares three radio button modes as a plain enum without behaviour.
 */
namespace RadioStrike
{
    internal enum RadioButton { Normal, TriggerOnly, OldButton }
}
