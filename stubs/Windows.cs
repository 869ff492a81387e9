// Stand-in for Windows: the handle types and structures that the module names.
internal struct HWND__
{
}

internal struct HDC__
{
}

internal struct HPEN__
{
}

internal struct HMENU__
{
}

internal struct HINSTANCE__
{
}

internal struct HICON__
{
}

internal struct HACCEL__
{
}

internal struct HKEY__
{
}

internal struct HBRUSH__
{
}

internal struct HFONT__
{
}

internal struct tagPAINTSTRUCT
{
}

internal struct tagRECT
{
}

internal struct tagWNDCLASSEXW
{
}

internal struct tagMSG
{
}

internal struct _SECURITY_ATTRIBUTES
{
}
