//ref System.dll
//ref Nhttpd.exe

partial class Application : Nhttpd.ApplicationBase
{
}
