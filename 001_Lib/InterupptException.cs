using System;

namespace Common
{
    /// <summary>
    /// 停止要求により処理を中断した
    /// </summary>
    public class InterupptException : Exception
    {
    }
}
