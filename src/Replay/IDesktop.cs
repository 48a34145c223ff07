namespace PoomsaeIVR.Replay;

/// <summary>
/// 自己窗口盖掉哪些其他可见顶层窗口。
/// </summary>
/// <remarks>
/// 本接口把「枚举谁盖在上面」抽象掉，让遮盖策略不碰 Win32，可脱离桌面做单元测试。
/// </remarks>
public interface IDesktop
{
    /// <summary>当前盖着本进程任意窗口的其他可见顶层窗口，自顶向下。</summary>
    IReadOnlyList<CoveringWindow> Covering();

    /// <summary>抬起自己的所有窗口。</summary>
    void RaiseSelf();

    /// <summary>
    /// 设置或撤销一个窗口的置顶状态；<c>true</c> 置顶、<c>false</c> 撤掉。返回调用是否成功。
    /// </summary>
    bool SetTopmost(nint window, bool topmost);

    /// <summary>
    /// 窗口当前是否仍属于这个进程。<paramref name="window"/> 是顶层窗口的句柄（HWND）。
    /// </summary>
    bool StillOwnedBy(nint window, int processId);

    /// <summary>可执行文件名，用于识别系统窗口。</summary>
    string NameOf(int processId);

}
