namespace CalbedexGUIElements
{
} // namespace CalbedexGUIElements
