using DRALAVAN.Lib.Entity;
using System.Text.Json;


namespace DRALAVAN.Lib.Identity.Organ.Entity;



/// <summary>
/// 操作员信息扩展表
/// </summary>
public class OrganIdentityUserExtendInfo : BaseEntity<long>, IUserExtends<long>,  ICreatedUTCTime, IEntity, IAggregateRoot
{
    /// <summary>
    /// 用户编号
    /// </summary>
    public long UserId { get; set; }
    /// <summary>
    /// 信息类型：通过Type.Name获取
    /// </summary>
    public string ExtType { get; set; } = "";
    /// <summary>
    /// 信息值
    /// </summary>
    public string ExtValue { get; set; } = "";
    /// <summary>
    /// 增补信息 json格式 根据机构类型存储用户信息 跟实名认证无关
    /// </summary>
    public string? ExtValueAppend { get; set; }
    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedUTCTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// 用户对象
    /// </summary>
    public virtual OrganIdentityUser User { get; set; }
    /// <summary>
    /// 获取Json字段数据 自动反序列化为模型数据
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <returns>存储Json数据的时候读取出来自动反序列化为模型数据</returns>
    public TResult ExtValueFromJson<TResult>()
    {
        // Any deserialization failure, including a null ExtValue, ends in the catch and yields
        // default.
        try
        {
            return JsonSerializer.Deserialize<TResult>(ExtValue);
        }
        catch
        {
            // Returning default lets callers test for null or zero instead of handling exceptions.
            return default;
        }
    }
    /// <summary>
    /// 获取 ExtValueAppend Json字段数据 自动反序列化为模型数据
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <returns></returns>
    public TResult ExtValueAppendFromJson<TResult>()
    {
        try
        {
            // An absent append value is not an error and returns default without parsing.
            if (ExtValueAppend == null)
            {
                return default;
            }
            return JsonSerializer.Deserialize<TResult>(ExtValueAppend);
        }
        catch
        {
            // Malformed JSON or a type mismatch also yields default.
            return default;
        }
    }
}
