using System;

namespace Licensing
{
    /// <summary>
    /// 版权声明、免责条款与授权 ── 全应用唯一文案来源。
    /// </summary>
    internal static class LegalNotices
    {
        public const string ProductName = "TelraNia";

        public const string Owner = "vendor.example";
        public const string Contact = "support@vendor.example";

        /// <summary>NOTICES 缺失/读取失败时的内置回退。</summary>
        public const string NoticesFallback =
            "第三方组件：PDFium（BSD 风格）、PDFsharp（MIT）、WpfMath 2.1.0 与 XamlMath.Shared 2.1.0（MIT）、Markdig 0.37.0（BSD-2-Clause）、System.Memory 4.5.5（MIT）、Fluent System Icons（MIT）、Fody / Costura.Fody（MIT）。\r\n" +
            "（未能读取内置的许可声明文件，请参阅发行包中的 THIRD-PARTY-NOTICES-zh.md。）";

        /// <summary>年份由系统时钟导出。</summary>
        public static string Year { get { return DateTime.Now.Year.ToString(); } }

        /// <summary>仍含占位符（【】）时为真。</summary>
        public static bool HasPlaceholder
        {
            // Because Disclaimer is recomputed here, each call concatenates the whole disclaimer
            // text before searching it.
            get
            {
                return Owner.Contains("【") || Contact.Contains("【") || Disclaimer.Contains("【");
            }
        }

        /// <summary>版权页固定头。</summary>
        public static string CopyrightHeader
        {
            // The year comes from DateTime.Now on every get, so a long-running process that
            // crosses into a new year shows the new year without restarting.
            get { return "版权声明\r\n\r\nTelraNia © " + Year + " " + Owner + "。保留所有权利。"; }
        }

        /// <summary>三条版权正文。</summary>
        public static string CopyrightBody
        {
            get
            {
                return
"1. 本软件（含程序、界面设计、图标、文档及随附资料）受著作权法及相关国际条约保护，其著作权及其他知识产权归 vendor.example 所有，另有明确标注的第三方组件除外（见\"第三方许可\"页）。\r\n\r\n" +
"2. 除适用法律明确允许或另有书面许可外，未经许可不得复制、出租、出借、转售、再分发本软件，不得修改、反向工程、反编译或反汇编本软件，不得移除或更改本软件中的版权标识。\r\n\r\n" +
"3. 您购买或获得的是本软件的使用许可，而不是本软件的所有权。具体授权范围、授权期限、使用设备数量等以网页版《服务条款与授权》（EULA，https://vendor.example/terms）为准；本页内容与网页版不一致时，以网页版为准。\r\n";
            }
        }

        /// <summary>第 4 条 商标。</summary>
        public static string TrademarkBody
        {
            get
            {
                return "4. 商标：Windows、Segoe、Microsoft YaHei 等是 Microsoft Corporation 的商标或注册商标；PDF、Adobe 等是 Adobe Inc. 的商标或注册商标。本软件与上述公司没有关联，也未获得其认可或授权，文中提及仅为客观描述兼容性或所用技术。\r\n";
            }
        }

        /// <summary>服务条款出处与生效日期。</summary>
        public static string DisclaimerSource
        {
            // Both Disclaimer and Terms place this line directly before DisclaimerBody, with an
            // extra CRLF between them.
            get
            {
                return "本窗口文字摘自 vendor.example《服务条款与授权》（生效日期："
                    + "2026-11-14"
                    + "）；如有出入，以网页版最新文本为准：https://vendor.example/terms\r\n";
            }
        }

        /// <summary>第 1–11 条 EULA + 第 12 条数据安全。</summary>
        public static string DisclaimerBody
        {
            // The text ends with a single CRLF. Disclaimer appends FontAppendix straight after it,
            // and Terms adds one more CRLF before its trademark heading.
            get
            {
                return
"1. 接受条款\r\n下载、安装、使用 TelraNia 软件，或使用 vendor.example 网站，即表示你已阅读并同意本条款。若不同意，请不要使用。\r\n\r\n" +
"2. 免费版许可\r\n分层授权模型：官方功能矩阵（见官网「免费功能清单」）中标注为免费的能力——文档差异比对、矢量拭除（像素改写 ≤1200 万）、工程尺寸 / 角度 / 面积标注与折线测量、PDF 原生对象编辑、点数标记、单文件打印用裁剪、本机上一版快照对比（仅记录本软件内的保存）、对比后一键聚成修订云线与导出变更清单（复用对比引擎，不写回原件）等——按本条永久免费授权：个人使用与工作场景（包括在商业项目中正常使用本软件处理你的文件）均可。\r\n" +
"免费层无期限、无水印、无页数限制、无需注册、无使用次数计数。\r\n发布日承诺：发布日免费开放的功能与上限，之后只增不减，不收回另卖。这里的「发布日」指付费购买通道（checkout）首次开通之日。\r\n\r\n" +
"3. 专业版许可（功能已全量就绪；购买通道开启时以购买页为准）\r\n十一项进阶能力——批处理与 CLI（含批量打印用裁剪；单文件打印用裁剪免费）、大图拭除上限放宽（4000 万像素）、应用内模板库、DXF 写回增强、水印 / 半透明规格输出、工程量汇总（算量清单）、差异报告封面自定义、批注烘焙防篡改、PDF 文本导出、Markdown 批注版式与批量互转、分色叠图——需有效的离线激活码解锁；激活码按姓名 / 邮箱签发、本地验签、不联网。\r\n" +
"买断制、不订阅、许可无到期日。\r\n" +
"单份许可供个人在最多 3 台设备上使用。\r\n退款：自购买之日起 14 个自然日内，若软件未能在你的实际工作流或 CAD 环境中达到预期，可联系 billing@vendor.example 申请全额退款（详见 https://vendor.example/refund）；欧盟 / 英国等地区的法定撤回权优先适用。\r\n退款获准后，请自行停用并删除对应的激活码：激活码离线验签、无法远程吊销，退款后该码即不再代表有效许可，不得继续使用、分享或转售（签发账册中会把该码标记为已退款）。\r\n不得分享、转售、出租激活码或许可；团队或多设备并行使用请与我们联系商洽（support@vendor.example），席位档的开放时间以购买页为准。\r\n\r\n" +
"4. 使用限制\r\n禁止对软件进行逆向工程、反编译、破解，或绕过、干扰许可验证机制；禁止移除版权标识。\r\n" +
"禁止将软件用于任何违法用途。\r\n说明：出于安全检查目的对软件的外部行为（例如「是否联网」）进行独立验证，不在限制之列 —— 我们欢迎你验证「零联网」的承诺。\r\n" +
"\r\n5. 按「现状」提供（AS-IS）\r\n软件按「现状」与「现有」基础提供，不附任何明示或默示的担保，包括对适销性、特定用途适用性与不侵权的担保。我们不保证软件不中断、无错误，也不保证它适合你的每一项具体工作。\r\n工程终审责任声明：本软件仅作为辅助查看、比对与绘图工具。使用者（工程技术人员）须对经本软件处理后的所有工程数据、尺寸精度、比对差异及脱敏彻底性承担独立的专业复核与最终确认责任，因使用本软件导致的任何工程失误或施工返工，开发者不承担连带责任。\r\n\r\n" +
"6. 责任限制\r\n在法律允许的最大范围内，我们对间接损失、附带损失、数据或利润损失不承担责任；我们对你的累计责任以你过去 12 个月实际支付的金额为上限（免费使用时即为 0 元）。本条款不削减依法不可排除的消费者权利。\r\n\r\n" +
"7. 你的文件，你来备份\r\n软件提供撤销 / 重做，但任何编辑工具都可能出错。对重要文件保留原件、在副本上操作，既是工程惯例，也是你自己的责任。\r\n\r\n" +
"8. 更新与版本\r\n许可不设到期日。未来新版本何时发布、是否单独收费，我们会在发布前像今天一样写清楚 —— 不会悄悄改变已经给出的承诺。v1.x 的功能更新随安装包免费分发；若更大的版本跨越单独收费，同样会提前写清楚。\r\n\r\n" +
"9. 终止\r\n若你严重违反第 4 节（如破解、绕过许可验证），许可自动终止且不予退款。\r\n\r\n" +
"10. 法律适用与争议\r\n本条款的解释、效力及争议解决适用中华人民共和国法律（不含其冲突法规范）；与本软件相关的任何争议，提交软件发布者所在地有管辖权的人民法院裁决。\r\n你所在司法辖区的消费者强制保护规定（如欧盟 / 英国的法定撤回权）优先适用；争议先友好协商，再走法定途径。\r\n\r\n" +
"11. 变更与联系\r\n许可方身份与支付代收：TelraNia 由个人开发者（下称“发布者”）以个人身份提供，不设立公司实体。付费订单由我们在结账页面指定的授权记录商户（Merchant of Record，如 Paddle 等）或具备资质的第三方平台代收。现阶段发布者不签署企业采购合同或数据处理协议（DPA），亦不开具增值税发票，用户可在付款完成后获取代收平台提供的订单凭证。联系邮箱：support@vendor.example。\r\n" +
"本页修改会标注生效日期。生效日期：2026-11-14。\r\n\r\n" +
"12. 数据安全与隐私承诺\r\n本软件为本地单文件程序，在你同意之前不发起任何网络连接：自动检测开关出厂为开，但第一次启动会先询问你是否允许，回答之前一次连接都不会发起，答「否」后不再主动联网，这项选择随时可在软件内更改；开启后唯一的联网点是读取一个静态版本清单（version.json），不上传任何文档内容。零遥测，不集成任何统计或广告 SDK；你打开的图纸与文档，读取与写入全程留在本机，不上传云端。完整隐私政策见 https://vendor.example/privacy。\r\n";
            }
        }

        /// <summary>字体嵌入附录。</summary>
        public static string FontAppendix
        {
            // The leading CRLF puts a blank line between the appendix and whatever text ends with
            // CRLF before it.
            get
            {
                return "\r\n附：关于嵌入 Windows 自带字体及其他字体的特别声明（重要）\r\n" +
"1. 本软件不包含、不分发任何字体文件。\r\n" +
"2. 保存或导出 PDF 时，为使文字在其他设备上显示一致，本软件可能把您本机已安装的字体——包括 Windows 系统自带字体，例如宋体、黑体、仿宋、楷体、微软雅黑、Arial、Times New Roman、Segoe UI 等——的子集嵌入生成的 PDF 文件。\r\n" +
"3. 这些字体的著作权、商标权及其他权利归其各自权利人（例如 Microsoft Corporation 及其字体授权方）所有。能否嵌入、嵌入后的 PDF 能否对外传播、出版或商用，取决于字体自身的许可条款以及您持有的 Windows 许可。本软件不会、也无法授予您任何字体的使用权。\r\n" +
"4. 本软件会读取字体文件内置的\"嵌入许可位\"，对标记为禁止嵌入的字体不予嵌入。这只是技术层面的辅助措施，不构成法律意见，也不保证您对被嵌入的字体拥有合法授权。\r\n" +
"5. 因嵌入、传播、出版或商用含有 Windows 自带字体或其他第三方字体的 PDF 而引起的任何侵权指控、索赔、赔偿、费用及损失，由使用者自行承担；在适用法律允许的范围内，开发者对此不承担责任。需要对外发布、出版或商用的文档，请您自行确认字体授权，或改用已取得商业授权的字体、许可证明确允许商用的开源字体。\r\n";
            }
        }

        /// <summary>版权页。</summary>
        public static string Copyright
        {
            get
            {
                return CopyrightHeader + "\r\n\r\n" + CopyrightBody + "\r\n" + TrademarkBody + "\r\n联系方式：" + Contact + "\r\n";
            }
        }

        /// <summary>免责页。</summary>
        public static string Disclaimer
        {
            get
            {
                // The heading line, source line and body are concatenated, and the font appendix
                // closes the page.
                return "免责条款与授权（与网页版《服务条款与授权》同源）\r\n" +
                       DisclaimerSource + "\r\n" +
                       DisclaimerBody + FontAppendix;
            }
        }
        /// <summary>服务条款页：版权、条款、商标与字体附录合并。</summary>
        public static string Terms
        {
            get
            {
                return
                    "TelraNia © " + Year + " " + Owner + "。保留所有权利。\r\n\r\n" +
                    "一、版权与授权\r\n" + CopyrightBody + "\r\n" +
                    "联系方式：" + Contact + "\r\n\r\n" +
                    "二、服务条款与授权（与网页版同源）\r\n" + DisclaimerSource + "\r\n" + DisclaimerBody + "\r\n" +
                    "三、商标声明\r\n" +
                    TrademarkBody + FontAppendix;
            }
        }
    }
}
