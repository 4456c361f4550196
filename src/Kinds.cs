namespace QUAVEVIO
{
    // What a machine is being fed; the names show in the line's traces.
    internal enum Feed
    {
        Fuel,
        Input
    }

    // The role a chest can be given. Any must stay 0, the unset role, and the rest 1 to 8,
    // in the order the toolbar lists them; the text keys are built from the names.
    internal enum Category
    {
        Any = 0,
        Materials,
        Food,
        Weapons,
        Armor,
        Ammo,
        Tools,
        Trophies,
        Misc
    }

    // Which grid a slot belongs to. The layout log matches Storage, Inventory, Supply and
    // Output by name.
    internal enum SlotKind
    {
        Storage,
        Inventory,
        Core,
        Supply,
        Output,
        Display
    }

    // What takes input in the window; only the topmost layer does.
    internal enum Layer
    {
        Window,
        Picker,
        Settings,
        Customize,
        Split,
        Confirm,
        Tips,
        Reading
    }

    // Which list the picker shows, numbered as OpenPicker asks and PickInfo.All is ordered.
    internal enum PickKind
    {
        Machines = 0,
        Supply = 1,
        Output = 2,
        Chests = 3
    }
}
