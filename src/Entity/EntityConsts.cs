using System.ComponentModel;

namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 常量类
/// </summary>
public class EntityConsts
{
    /// <summary>
    /// Enum values are stored as integers, so keep existing numbers and add new apps at the end.
    /// </summary>
    public enum InteralAppDefine
    {
        /// <summary>
        /// 通用的跟应用无关的机构
        /// </summary>
        [Description("通用")]
        Shared = 0, 
        /// <summary>
        /// 测评应用
        /// </summary>
        [Description("测评")]
        EvaluationWebHost,
        /// <summary>
        /// 教育学院应用
        /// </summary>
        [Description("教育学院")]
        University,

    }
}
