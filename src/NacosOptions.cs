namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    /// <summary>
    /// 服务发现配置
    /// </summary>
    public class NacosOptions
    {
        /// <summary>
        /// group 服务隔离 
        /// </summary>
        public string Group { get; set; }
    }
    /// <summary>
    /// 服务发现配置
    /// </summary>
    public class NacosDiscoveryOptions
    {
        /// <summary>
        /// group 服务隔离 
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// 注册到 nacos 的服务名
        /// </summary>
        public string Service { get; set; }
    }
}
