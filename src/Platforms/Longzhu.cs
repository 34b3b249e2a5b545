/*
 * Connects to a Longzhu live room and turns its WebSocket chat and gift messages into DanmuItem
 * and GiftItem entries on the shared danmus queue. It also sends chat through an HTTP endpoint
 * using stored cookies. start runs main on a new thread, and main finds the numeric roomId by
 * scraping the room page, opens the WebSocket, merges the remote gift list into platform.gifts,
 * then loops dowork, a sleep, checkit and refreshRoomInfo until stop sets isStop. Incoming
 * messages are handled in ws_OnMessage, which takes a lock on danmus before enqueueing.
 * initPlatForm fills the gift catalog and the face table used by GetFace, and roomId is shared by
 * the socket address, the room status query, CheckCookie and Send.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using WebSocketSharp;
using Danmu;

namespace Platforms
{
    /// <summary>
    /// Platform adapter built on Base: it overrides the platform hooks (init, role, client
    /// platform, face text, start/stop, cookie check and send) and keeps its own connection loop
    /// and message handler.
    /// </summary>
    public class Longzhu : Base
    {
        /// <summary>
        /// Maps a face code string ("1" to "75", plus "80") to its display name. It is filled by
        /// initPlatForm and read only by GetFace.
        /// </summary>
        Hashtable faces = new Hashtable();

        /// <summary>
        /// Looked up by GetRole with a user name as key. A value found there is cast to RoleType,
        /// so any entry stored here must hold a RoleType.
        /// </summary>
        Hashtable roles = new Hashtable();
        bool isConnecting;
        bool isJoinedRoom;
        /// <summary>
        /// Set by stop and polled by both loops in main and by the sleep loop, so that the worker
        /// thread ends soon after stop is called.
        /// </summary>
        bool isStop;
        /// <summary>
        /// Numeric room id scraped from the room page. It stays -1 until GetRoomID finds a match,
        /// and CheckCookie treats -1 as "room unknown".
        /// </summary>
        int roomId = -1;
        int heartSecond = 40;
        int heartOverSecond = 20;

        long lastSendHeart;
        long lastRecvHeart;

        string token = string.Empty;
        string hostid = string.Empty;
        /// <summary>
        /// Socket for the current connection. main replaces it on every connect attempt, and
        /// disconnectSocket closes whichever instance is current.
        /// </summary>
        WebSocket ws;

        /// <summary>
        /// Timestamp of the last room-status refresh attempt, compared against refreshTime in
        /// refreshRoomInfo. It starts at 0, so the first check always passes the interval test.
        /// </summary>
        long infoRefreshTime;
        /// <summary>
        /// Default constructor. It sets only the grade display defaults: danmu from level 10 and
        /// gifts from level 1.
        /// </summary>
        public Longzhu() : base()
        {
            defaultShowGradeDanmu = 10;
            defaultShowGradeGift = 1;
        }

        /// <summary>
        /// Stores the result of GetRoomID(roomName) rather than the raw argument as room.RoomName,
        /// then applies the same grade defaults as the parameterless constructor.
        /// </summary>
        public Longzhu(string roomName) : base()
        {
            room.RoomName = GetRoomID(roomName);
            defaultShowGradeDanmu = 10;
            defaultShowGradeGift = 1;
        }
        /// <summary>
        /// Base address of the room pages. GetRoomID builds its scrape URL from this host plus
        /// room.RoomName.
        /// </summary>
        public override string PlatFormBaseURL { get { return Common.TEXT("http://star.longzhu.com/"); } }
        /// <summary>
        /// Pattern for recognising a room URL: "longzhu.com/" optionally followed by letters and
        /// digits, for example longzhu.com/abc123.
        /// </summary>
        protected override string urlCheck { get { return Common.TEXT("longzhu.com/([a-zA-Z0-9]+)?"); } }


        /// <summary>
        /// Host of the chat-sending service. Its cookies are what CheckCookie and Send treat as
        /// "logged in".
        /// </summary>
        string sendBaseURL = Common.TEXT("http://mb.tga.plu.cn");
        /// <summary>
        /// Maximum message length used by Send, taken as the character count of the literal rather
        /// than written as a number.
        /// </summary>
        int SendMaxLength = Common.TEXT("1111111111111111111111111111111111111111111111111111").Length;

        /// <summary>
        /// Formats the room gift total as a whole number. obj must be a boxed double, otherwise the
        /// unboxing cast throws InvalidCastException.
        /// </summary>
        public override string getGiftTotalShort(object obj)
        {
            string tmp = "";
            double giftTotal = (double)obj;
            // The fraction is dropped by the int cast, not rounded: 1234.9 becomes 1234, and
            // "{0:d}" prints it as "1234".
            tmp = string.Format(Common.TEXT("{0:d}"), (int)giftTotal);
            return tmp;
        }

        /// <summary>
        /// Called through the Base initialisation path. It sets the gift units, appends the
        /// built-in gift catalog, and rebuilds the face table. It always returns true.
        /// </summary>
        protected override bool initPlatForm()
        {
            // Base setup runs first so that the platform object exists before units and gifts are
            // assigned to it.
            base.initPlatForm();
            // 初始化
            platform.DefaultGiftUnit = Common.TEXT("鲜花");
            platform.freeGiftUnit = Common.TEXT("鲜花/龙豆");
            platform.payGiftUnit = Common.TEXT("元宝");
            // Each entry is (code sent by the server, display name, value, flag). The code is the
            // key that incoming gift messages carry in itemType. Several codes share a display
            // name, such as the different 赞 and 赏 entries.
            platform.gifts.Add(new PlatformGift(Common.TEXT("zuanjie"), Common.TEXT("钻戒"), 0.99, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("fo"), Common.TEXT("佛"), 0.3, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("xingye"), Common.TEXT("星爷"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("newzan"), Common.TEXT("赞"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("newshang"), Common.TEXT("赏"), 9.9, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("shen"), Common.TEXT("神"), 0.3, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("qiaokeli"), Common.TEXT("巧克力"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("meng"), Common.TEXT("萌"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("xitonghongbao"), Common.TEXT("红包"), 50, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("newliu"), Common.TEXT("溜溜溜"), 6, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dangao"), Common.TEXT("蛋糕"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("baojing"), Common.TEXT("报警"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("newbangbangtang"), Common.TEXT("棒棒糖"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("wu"), Common.TEXT("污"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("xiaoxiongmao"), Common.TEXT("小熊猫"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("newmeilipiao"), Common.TEXT("魅力票"), 0.6, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("newyuanxiao"), Common.TEXT("元宵"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("newtangtuan"), Common.TEXT("汤团"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("jp"), Common.TEXT("巨炮"), 1000, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("hsl"), Common.TEXT("猴赛磊"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("lbz"), Common.TEXT("腊八粥"), 0.88, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dlnb"), Common.TEXT("德劳内杯"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("handsup"), Common.TEXT("hands up"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yymachehong"), Common.TEXT("马车红"), 999, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yymachelan"), Common.TEXT("马车蓝"), 999, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yysdshong"), Common.TEXT("圣诞树红"), 199, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yysdslan"), Common.TEXT("圣诞树蓝"), 199, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yyxuerenhong"), Common.TEXT("雪人红"), 99, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yyxuerenlan"), Common.TEXT("雪人蓝"), 99, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yyyinfuhong"), Common.TEXT("音符红"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yyyinfulan"), Common.TEXT("音符蓝"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("zhongliang"), Common.TEXT("中粮礼盒"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cossnowman"), Common.TEXT("圣诞礼物"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("mhopyy"), Common.TEXT("彭于晏"), 6.66, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("mhokr"), Common.TEXT("烤肉"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("mhocat"), Common.TEXT("猫礼包"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("zh"), Common.TEXT("战魂"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yz"), Common.TEXT("以战止战"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("lw"), Common.TEXT("龙湾"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("jytzd"), Common.TEXT("基友特战队"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("t1"), Common.TEXT("T-ONE"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("gwbk"), Common.TEXT("攻无不克"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dlqt"), Common.TEXT("点亮全图"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dygmp"), Common.TEXT("地狱鬼门派"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("crb"), Common.TEXT("潮人帮"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("bbzd"), Common.TEXT("宝宝战队"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("unstoppable"), Common.TEXT("unstoppable"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("totan"), Common.TEXT("To Tan"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("rampage"), Common.TEXT("Rampage"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("noob"), Common.TEXT("NOOB"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("demoprince"), Common.TEXT("Demoprince"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("checkmate"), Common.TEXT("checkmate"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dialect"), Common.TEXT("方言"), 300, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("kobe"), Common.TEXT("黑曼巴"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cart"), Common.TEXT("购物车"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("liuguangqin"), Common.TEXT("流光琴"), 199, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("piaoyushan"), Common.TEXT("未央飘羽扇"), 19.9, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("shaozi"), Common.TEXT("骨哨"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("turkey"), Common.TEXT("火鸡"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("torch"), Common.TEXT("光棍节火把"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("coseleven"), Common.TEXT("光棍君"), 1.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("thelittleprince"), Common.TEXT("小王纸"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("musicyacht"), Common.TEXT("游艇"), 199, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("musiccar"), Common.TEXT("跑车"), 99, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("musicair"), Common.TEXT("飞机"), 999, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("pumpkin"), Common.TEXT("捣蛋南瓜"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("musicyoyoyo"), Common.TEXT("溜溜溜"), 6, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("musicrose"), Common.TEXT("玫瑰"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("music"), Common.TEXT("音符"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("musicadmire"), Common.TEXT("赞"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("musicdonate"), Common.TEXT("赏"), 9.9, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("mengnan"), Common.TEXT("梦楠"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("lihua"), Common.TEXT("金秋礼花"), 0.66, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("liangchen"), Common.TEXT("叶良辰"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("tsm"), Common.TEXT("TSM加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("skt"), Common.TEXT("SKT加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("kt"), Common.TEXT("KT加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("koo"), Common.TEXT("KOO加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("fnc"), Common.TEXT("FNC加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("fm"), Common.TEXT("FM加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("clg"), Common.TEXT("CLG加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("ahq"), Common.TEXT("AHQ加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("ig"), Common.TEXT("IG加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("lgd"), Common.TEXT("LGD加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("edg"), Common.TEXT("EDG加油"), 100, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("liuliuliu"), Common.TEXT("666"), 20, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yibole"), Common.TEXT("一波了"), 20, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("qiufanpan"), Common.TEXT("求翻盘"), 20, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("comeon"), Common.TEXT("中国加油"), 20, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("rabbit"), Common.TEXT("玉兔"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("ipadpro"), Common.TEXT("ipadpro"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("iphone6s"), Common.TEXT("iphone6S玫瑰金"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("drift"), Common.TEXT("漂移"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("yuwan"), Common.TEXT("鱼玩"), 0.01, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("six"), Common.TEXT("溜溜溜(cos)"), 0.6, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("nvshen"), Common.TEXT("女神"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("xiaolu"), Common.TEXT("萌萌哒"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cosbao"), Common.TEXT("要抱抱"), 0.8, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cosqingxin"), Common.TEXT("一见倾心"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("coscool"), Common.TEXT("酷"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("pointer"), Common.TEXT("教鞭"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("ticket"), Common.TEXT("电影票"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("nanboer"), Common.TEXT("南波儿"), 0.66, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("magpiefestival"), Common.TEXT("七夕"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("redscarf"), Common.TEXT("红领巾"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("qrcode"), Common.TEXT("二维码"), 0.2, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("jaymask"), Common.TEXT("口罩"), 0.66, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("beachshorts"), Common.TEXT("沙滩裤"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("bikini"), Common.TEXT("比基尼"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("pluto"), Common.TEXT("冥王星"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("city"), Common.TEXT("城会玩"), 2, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("egg"), Common.TEXT("然并卵"), 2, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("sleep"), Common.TEXT("睡起嗨"), 2, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("sportscar"), Common.TEXT("跑车"), 99, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("sodawater"), Common.TEXT("盐汽水"), 0.88, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("uniqiq"), Common.TEXT("更衣室"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("driver"), Common.TEXT("明星车手"), 6.66, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("litchi"), Common.TEXT("荔枝"), 0.88, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("peach"), Common.TEXT("水蜜桃"), 2.88, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("watermelon"), Common.TEXT("西瓜"), 0.88, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("liu"), Common.TEXT("溜溜溜"), 6, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cake03"), Common.TEXT("蛋糕"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("banana"), Common.TEXT("香蕉"), 288, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("rose003"), Common.TEXT("玫瑰"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("zongzi"), Common.TEXT("粽子"), 0.66, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("systemredenvelope"), Common.TEXT("红包"), 50, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("sweet"), Common.TEXT("棒棒糖"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dragon0513"), Common.TEXT("龙蛋"), 500, true));
            platform.gifts.Add(new PlatformGift(Common.TEXT("smite"), Common.TEXT("闪电"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("xjtk"), Common.TEXT("坦克"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("xjhm"), Common.TEXT("航空母舰"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("lolfb"), Common.TEXT("第一滴血"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("speeda"), Common.TEXT("A车"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cffire"), Common.TEXT("火麒麟"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dnfjian"), Common.TEXT("无影剑"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("loltang"), Common.TEXT("麻辣烫"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("nvfhb"), Common.TEXT("复活币"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("qsjdan"), Common.TEXT("弹药包"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("xjfeilong"), Common.TEXT("飞龙"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("lock520"), Common.TEXT("爱心锁"), 0.52, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("ndonate41"), Common.TEXT("赏(老)"), 9.9, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("nadmire41"), Common.TEXT("赞(老)"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("ngodlike41"), Common.TEXT("神(老)"), 0.3, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("ncute41"), Common.TEXT("萌(老)"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("baby0325"), Common.TEXT("baby"), 0.2, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("watch"), Common.TEXT("watch"), 1.28, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("baby"), Common.TEXT("baby"), 1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("shuai"), Common.TEXT("帅"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("duang"), Common.TEXT("duang"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("luckybag01"), Common.TEXT("福袋"), 10, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("luckybag"), Common.TEXT("福袋（老）"), 0.1, false));
            // A value of 0 is allowed. Gifts like this one and "apple" carry no price.
            platform.gifts.Add(new PlatformGift(Common.TEXT("riddle"), Common.TEXT("灯谜"), 0, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("laverb"), Common.TEXT("紫菜包饭（黑）"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("laverwhite"), Common.TEXT("紫菜包饭（白）"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("dumplings"), Common.TEXT("元宵"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("chocolates"), Common.TEXT("巧克力"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("firecrackers0201"), Common.TEXT("爆竹"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("hole119"), Common.TEXT("坑"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("crystalball02"), Common.TEXT("水晶球"), 0.3, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cake02"), Common.TEXT("生日蛋糕"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("chrisgift02"), Common.TEXT("圣诞礼物"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("angle"), Common.TEXT("小天使"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cupid"), Common.TEXT("丘比特"), 0.3, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("balloon"), Common.TEXT("气球"), 0.5, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("mooncake"), Common.TEXT("月饼"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("apple"), Common.TEXT("小苹果"), 0, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("cute"), Common.TEXT("萌"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("donate"), Common.TEXT("赏"), 9.9, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("godlike"), Common.TEXT("神"), 0.3, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("hole"), Common.TEXT("坑(已经废弃)"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("admire"), Common.TEXT("赞"), 0.1, false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("flower"), Common.TEXT("鲜花"), 1, true));

            // Hashtable.Add throws on a duplicate key, so the table is cleared first. That keeps a
            // second call to initPlatForm from failing.
            faces.Clear();
            // Face codes map to names. Several names repeat under different codes, for example 1
            // and 12 both map to 微笑.
            faces.Add(Common.TEXT("1"), Common.TEXT("微笑"));
            faces.Add(Common.TEXT("2"), Common.TEXT("撇嘴"));
            faces.Add(Common.TEXT("3"), Common.TEXT("色"));
            faces.Add(Common.TEXT("4"), Common.TEXT("发呆"));
            faces.Add(Common.TEXT("5"), Common.TEXT("流泪"));
            faces.Add(Common.TEXT("6"), Common.TEXT("害羞"));
            faces.Add(Common.TEXT("7"), Common.TEXT("吃惊"));
            faces.Add(Common.TEXT("8"), Common.TEXT("睡"));
            faces.Add(Common.TEXT("9"), Common.TEXT("委屈"));
            faces.Add(Common.TEXT("10"), Common.TEXT("尴尬"));
            faces.Add(Common.TEXT("11"), Common.TEXT("调皮"));
            faces.Add(Common.TEXT("12"), Common.TEXT("微笑"));
            faces.Add(Common.TEXT("13"), Common.TEXT("大笑"));
            faces.Add(Common.TEXT("14"), Common.TEXT("惊讶"));
            faces.Add(Common.TEXT("15"), Common.TEXT("难过"));
            faces.Add(Common.TEXT("16"), Common.TEXT("流汗"));
            faces.Add(Common.TEXT("17"), Common.TEXT("抓狂"));
            faces.Add(Common.TEXT("18"), Common.TEXT("呕吐"));
            faces.Add(Common.TEXT("19"), Common.TEXT("偷笑"));
            faces.Add(Common.TEXT("20"), Common.TEXT("可爱"));
            faces.Add(Common.TEXT("21"), Common.TEXT("白眼"));
            faces.Add(Common.TEXT("22"), Common.TEXT("傲慢"));
            faces.Add(Common.TEXT("23"), Common.TEXT("饥饿"));
            faces.Add(Common.TEXT("24"), Common.TEXT("困"));
            faces.Add(Common.TEXT("25"), Common.TEXT("惊恐"));
            faces.Add(Common.TEXT("26"), Common.TEXT("流汗"));
            faces.Add(Common.TEXT("27"), Common.TEXT("大笑"));
            faces.Add(Common.TEXT("28"), Common.TEXT("大兵"));
            faces.Add(Common.TEXT("29"), Common.TEXT("奋斗"));
            faces.Add(Common.TEXT("30"), Common.TEXT("咒骂"));
            faces.Add(Common.TEXT("31"), Common.TEXT("疑问"));
            faces.Add(Common.TEXT("32"), Common.TEXT("嘘"));
            faces.Add(Common.TEXT("33"), Common.TEXT("晕"));
            faces.Add(Common.TEXT("34"), Common.TEXT("抓狂"));
            faces.Add(Common.TEXT("35"), Common.TEXT("衰"));
            faces.Add(Common.TEXT("36"), Common.TEXT("敲打"));
            faces.Add(Common.TEXT("37"), Common.TEXT("再见"));
            faces.Add(Common.TEXT("38"), Common.TEXT("擦汗"));
            faces.Add(Common.TEXT("39"), Common.TEXT("抠鼻"));
            faces.Add(Common.TEXT("40"), Common.TEXT("糗大了"));
            faces.Add(Common.TEXT("41"), Common.TEXT("坏笑"));
            faces.Add(Common.TEXT("42"), Common.TEXT("左哼哼"));
            faces.Add(Common.TEXT("43"), Common.TEXT("右哼哼"));
            faces.Add(Common.TEXT("44"), Common.TEXT("哈欠"));
            faces.Add(Common.TEXT("45"), Common.TEXT("鄙视"));
            faces.Add(Common.TEXT("46"), Common.TEXT("委屈"));
            faces.Add(Common.TEXT("47"), Common.TEXT("快哭了"));
            faces.Add(Common.TEXT("48"), Common.TEXT("阴险"));
            faces.Add(Common.TEXT("49"), Common.TEXT("亲亲"));
            faces.Add(Common.TEXT("50"), Common.TEXT("吓"));
            faces.Add(Common.TEXT("51"), Common.TEXT("可怜"));
            faces.Add(Common.TEXT("52"), Common.TEXT("拥抱"));
            faces.Add(Common.TEXT("53"), Common.TEXT("晚安"));
            faces.Add(Common.TEXT("54"), Common.TEXT("太阳"));
            faces.Add(Common.TEXT("55"), Common.TEXT("炸弹"));
            faces.Add(Common.TEXT("56"), Common.TEXT("骷髅"));
            faces.Add(Common.TEXT("57"), Common.TEXT("菜刀"));
            faces.Add(Common.TEXT("58"), Common.TEXT("猪头"));
            faces.Add(Common.TEXT("59"), Common.TEXT("西瓜"));
            faces.Add(Common.TEXT("60"), Common.TEXT("咖啡"));
            faces.Add(Common.TEXT("61"), Common.TEXT("饭"));
            faces.Add(Common.TEXT("62"), Common.TEXT("爱心"));
            faces.Add(Common.TEXT("63"), Common.TEXT("强"));
            faces.Add(Common.TEXT("64"), Common.TEXT("弱"));
            faces.Add(Common.TEXT("65"), Common.TEXT("握手"));
            faces.Add(Common.TEXT("66"), Common.TEXT("胜利"));
            faces.Add(Common.TEXT("67"), Common.TEXT("抱拳"));
            faces.Add(Common.TEXT("68"), Common.TEXT("勾引"));
            faces.Add(Common.TEXT("69"), Common.TEXT("OK"));
            faces.Add(Common.TEXT("70"), Common.TEXT("NO"));
            faces.Add(Common.TEXT("71"), Common.TEXT("玫瑰"));
            faces.Add(Common.TEXT("72"), Common.TEXT("凋谢"));
            faces.Add(Common.TEXT("73"), Common.TEXT("爱情"));
            faces.Add(Common.TEXT("74"), Common.TEXT("飞吻"));
            faces.Add(Common.TEXT("75"), Common.TEXT("流泪"));
            faces.Add(Common.TEXT("80"), Common.TEXT("弱"));
            return true;
        }

        /// <summary>
        /// Resolves a user's role by user name. If roles holds exactly one entry, every user is
        /// reported as 主播. Otherwise the stored role is returned, or 观众 when the name is absent.
        /// </summary>
        protected override RoleType GetRole(string role)
        {
            if (roles.Count == 1) return RoleType.主播;
            if (roles.Contains(role))
            {
                return (RoleType)roles[role];
            }
            return RoleType.观众;
        }

        /// <summary>
        /// Maps the "via" field of a chat message to a client type: "1" is PC web, "2" and "3" both
        /// count as mobile, and anything else is 其他. A null argument throws at ToLower.
        /// </summary>
        protected override ClientPlatformType GetPlatform(string clientPlatformType)
        {
            switch (clientPlatformType.ToLower())
            {
                case "1": //from pc web 
                    return ClientPlatformType.PCWeb;
                case "2"://from IOS
                    return ClientPlatformType.手机;
                case "3": //from Android
                    return ClientPlatformType.手机;
                default:
                    return ClientPlatformType.其他;
            }
        }

        /// <summary>
        /// 每次加载会自动加载配置项的礼物，但是新出现的礼物会被忽略，所以每次连接的时候检测一下
        /// </summary>
        void addNewGift()
        {
            // The whole merge shares one try block, so a malformed item stops the loop. Gifts
            // appended before that point stay in platform.gifts.
            try
            {
                string url = Common.TEXT("http://configapi.plu.cn/item/getallitems");
                string returnJson = Common.HttpGetConnectToServer(url);
                // The response is expected to be a JSON array. Any other shape fails the cast and
                // ends up in the catch.
                JArray jObject = (JArray)JsonConvert.DeserializeObject(returnJson);

                for (int i = 0; i < jObject.Count; i++)
                {
                    string name = jObject[i]["name"].ToString();
                    string title = jObject[i]["title"].ToString();
                    string moneyCost = jObject[i]["moneyCost"].ToString();
                    string beanCost = jObject[i]["beanCost"].ToString();
                    string onlineTimeCost = jObject[i]["onlineTimeCost"].ToString();
                    string specValue = jObject[i]["consumeIcon"].ToString();

                    // Price selection: moneyCost is the default, a non-zero beanCost replaces it,
                    // and a non-zero onlineTimeCost replaces that in turn. For example, moneyCost
                    // "0", beanCost "10", onlineTimeCost "0" gives value "10" with isPayGift true.
                    // Only when both of the other costs are "0" does the gift count as free with
                    // the money price.
                    bool isPayGift = false;
                    string value = moneyCost;
                    // The comparisons are on the raw JSON text, so only the exact string "0"
                    // counts as zero; "0.0" would count as non-zero.
                    if (beanCost != "0" || onlineTimeCost != "0") isPayGift = true;
                    else isPayGift = false;

                    if (beanCost != "0") value = beanCost;
                    if (onlineTimeCost != "0") value = onlineTimeCost;

                    // A gift is appended only when platform.GetGift(name) returns an entry whose
                    // nickname equals the raw code. Entries that come back with the catalog's
                    // display name are skipped, so built-in gifts keep their hand-set values.
                    if (platform.GetGift(name).nickname == name)
                    {
                        // float.Parse can throw on a non-numeric cost string, which sends control
                        // to the catch below.
                        PlatformGift pg = new PlatformGift(name, title, float.Parse(value), isPayGift);
                        pg.specValue = specValue;
                        platform.gifts.Add(pg);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the user sees the error with the help-group number, and the exception
                // text goes to the log. The connection carries on without the new gifts.
                error(Common.TEXT("更新新礼物出错，如需帮助可加群求助") + Common.qqNumber);
                Log(ex.Message);
            }
        }

        /// <summary>
        /// Replaces face codes written as "[em_N]" with "[:name]" using the faces table. Example:
        /// "hi[em_5]" becomes "hi[:流泪]", and "[em_12]" becomes "[:微笑]". If any code is missing from
        /// the table, or parsing throws, the untouched original message is returned instead of a
        /// partly converted one.
        /// </summary>
        protected override string GetFace(string msg)
        {
            string orig = msg;
            string f = Common.TEXT("[em_");
            try
            {
                int limit = 0;
                // The loop ends when no "[em_" remains. The counter caps it at 100 rounds as a
                // guard against a marker that never gets replaced.
                while (msg.IndexOf(f) >= 0)
                {
                    limit++; if (limit > 100) break;
                    // Reads the two characters after the marker. For "[em_5]" these are "5]", and
                    // the next line trims that to "5". A marker within two characters of the end
                    // makes Substring throw, which is caught below.
                    string s = msg.Substring(msg.IndexOf(f) + f.Length, 2);
                    if (s[1] == ']') s = s.Substring(0, 1);

                    if (faces.Contains(s))
                    {
                        string replace = Common.TEXT("[:") + (string)faces[s] + Common.TEXT("]");
                        // Replace changes every occurrence of the same code at once, so repeated
                        // faces cost only one pass.
                        msg = msg.Replace(f + s + Common.TEXT("]"), replace);
                    }
                    else
                        return orig;
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
                return orig;
            }
            return msg;
        }

        /// <summary>
        /// Starts base bookkeeping, then runs main on a new thread so the caller is not blocked. It
        /// returns true at once, before any connection is made.
        /// </summary>
        public override bool start()
        {
            base.start();
            
            System.Threading.Thread t = new System.Threading.Thread(main);
            t.Start();
            return true;
        }
        /// <summary>
        /// Only raises isStop. The socket is closed later, by main itself, once its loops notice
        /// the flag.
        /// </summary>
        public override bool stop()
        {
            base.stop();
            isStop = true;
            return true;
        }

        /// <summary>
        /// Turns every zero byte in the whole array (not just the first length bytes) into a space,
        /// and changes the caller's array in place. It then decodes the first length bytes with the
        /// system default encoding.
        /// </summary>
        string getData(byte[] data, int length)
        {
            string content = string.Empty;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0)
                    data[i] = 0x20;
            }
            content = System.Text.Encoding.Default.GetString(data, 0, length);
            return content;
        }
        #region GetRoomID
        /// <summary>
        /// Scrapes the room page for text such as "roomId: 12345" and stores the first number found
        /// in roomId. When nothing matches, roomId keeps its previous value, initially -1.
        /// </summary>
        void GetRoomID()
        {
            string url = Common.TEXT("http://star.longzhu.com/") + room.RoomName + Common.TEXT("?from=challcontent");

            string returnHtmlCode = Common.HttpGetConnectToServer(url);
            string pattern = Common.TEXT("\\broomId: (?<room_id>[0-9]+)\\b");
            MatchCollection matches = Regex.Matches(returnHtmlCode, pattern);
            GroupCollection groups;
            foreach (Match match in matches)
            {
                groups = match.Groups;
                // int.Parse throws on a number too large for int. main and CheckCookie catch that
                // in their own try blocks.
                roomId = int.Parse(groups[Common.TEXT("room_id")].Value);
                // Only the first match is used.
                break;
            }
        }
        #endregion

        #region Socket 等连接
        /// <summary>
        /// Worker thread body. The outer loop reconnects and the inner loop processes the queue. It
        /// runs until isStop is set or autoRestart is false, and on the way out it always closes
        /// the socket and resets state to 未开始.
        /// </summary>
        void main()
        {
            try
            {
                while (!isStop && autoRestart)
                {
                    report(Common.TEXT("连接中..."));
                    // The room id is looked up again on every attempt. If the page has no match,
                    // the previous roomId (or -1) ends up in the socket address.
                    GetRoomID();
                    string address = string.Format(Common.TEXT("ws://mbgows.plu.cn:8805/?room_id={0}&group=0"), roomId);
                    ws = new WebSocket(address);
                    // The handler is attached before Connect so that no message arriving right
                    // after the handshake is lost.
                    ws.OnMessage += ws_OnMessage;

                    ws.Connect();
                    if (ws != null && ws.IsAlive)
                    {
                        // New gifts are merged only after a live connection, so a failed attempt
                        // does not make the extra HTTP request.
                        addNewGift();
                        report(Common.TEXT("连接成功"));
                    }
                    else
                    {
                        // A failed connect marks the state as stopped with an error and waits 5
                        // seconds. continue then goes back to the outer test, so stop or
                        // autoRestart can end the retries.
                        error(Common.TEXT("当前主播不在线或连接失败..."));
                        state = State.错误已经停止;
                        report("发生错误,5秒后重连");
                        System.Threading.Thread.Sleep(5000);
                        continue;
                    }
                    // The inner loop exits only when isStop is set. Per-iteration exceptions are
                    // logged and the loop keeps going.
                    while (!isStop)
                    {
                        try
                        {
                            dowork();

                            // sleepTime is slept in 50 ms slices with isStop checked each time, so
                            // stop takes effect within about 50 ms. For example, a sleepTime of
                            // 1000 means up to 20 short sleeps.
                            for (int i = 0; i < sleepTime && !isStop; i += 50)
                                System.Threading.Thread.Sleep(50);
                            checkit();

                            //每隔一段时间刷新房间人气
                            refreshRoomInfo();
                        }
                        catch (Exception ex)
                        {
                            Log(ex.Message);
                        }
                    }
                    // disconnect runs here only if the error state is set.
                    if (state == State.错误已经停止) disconnect();
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes the loops ends the thread with an error message and
                // the error state. The cleanup below still runs.
                error(Common.TEXT("Error:") + e.Message + Common.TEXT(". Please try again."));
                state = State.错误已经停止;
            }
            // Cleanup order: notify disconnect when in error, close the socket, then reset state.
            // It runs on every exit path from the loops.
            if (state == State.错误已经停止) disconnect();
            disconnectSocket();
            state = State.未开始;
        }

        /// <summary>
        /// Handles one WebSocket frame: a JSON object whose "type" selects chat or gift. Other
        /// types are ignored. Missing required fields throw from the indexers, which ends handling
        /// of that frame.
        /// </summary>
        void ws_OnMessage(object sender, MessageEventArgs e)
        {
            string data = e.Data.ToString().Trim();
            if (string.IsNullOrEmpty(data)) return;
            // The cast assumes a JSON object. An array or scalar frame throws here.
            var resJson = (JObject)JsonConvert.DeserializeObject(data);

            string request = resJson[Common.TEXT("id")].ToString();
            string msgType = resJson[Common.TEXT("type")].ToString();

            switch (msgType)
            {
                case "chat":
                    {
                        #region send danmu
                        string userid = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("uid")].ToString();
                        string username = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("username")].ToString();
                        string userGrade1 = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("grade")].ToString();
                        string userGrade = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("newGrade")].ToString();
                        string via = resJson[Common.TEXT("msg")][Common.TEXT("via")].ToString();
                        string content = resJson[Common.TEXT("msg")][Common.TEXT("content")].ToString();
                        string roleValue = "";

                        // Medal data is read only when the raw text contains a "medal" key. Lookup
                        // failures are swallowed, so a bad medal never drops the message.
                        if (data.Contains(Common.TEXT("\"medal\":")))
                        {
                            try
                            {
                                string level, name;
                                level = resJson[Common.TEXT("medal")][Common.TEXT("level")].ToString();
                                name = resJson[Common.TEXT("medal")][Common.TEXT("name")].ToString();
                                roleValue = string.Format(Common.TEXT("{0}{1}"), name, level);
                            }
                            catch { }
                        }
                        // Face codes in the content are converted before the item is built, and
                        // the role is looked up by user name, not by uid.
                        DanmuItem t = new DanmuItem(data, username, userid, GetPlatform(via), GetRole(username), GetFace(content));
                        t.userGrade = userGrade;
                        string lvImg = "";
                        int gr = -1;
                        // TryParse leaves gr at 0 on non-numeric text, so such grades get no icon.
                        int.TryParse(t.userGrade, out gr);
                        if (gr > 0)
                        {
                            // Icon bands by newGrade: above 121 ♕, 92–121 ♔, 62–91 ☼, 32–61 ☾,
                            // 2–31 ★, and 1 gets none. Example: grade 100 shows "[♔100]"; grade 1
                            // shows "[1]".
                            if (gr > 121) lvImg = Common.TEXT("♕");
                            else if (gr > 91) lvImg = Common.TEXT("♔");
                            else if (gr > 61) lvImg = Common.TEXT("☼");
                            else if (gr > 31) lvImg = Common.TEXT("☾");
                            else if (gr > 1) lvImg = Common.TEXT("★");
                        }
                        t.userGradeShow = string.Format(Common.TEXT("[{0}{1}]"),lvImg, userGrade);
                        // A medal adds a second bracket, for example "[♔100][name5]" for medal
                        // name plus level 5.
                        if (!string.IsNullOrEmpty(roleValue)) t.userGradeShow += string.Format(Common.TEXT("[{0}]"), roleValue);
                        // This handler runs outside the main worker loop, so the queue is locked
                        // while the item is enqueued.
                        lock (danmus)
                        {
                            danmus.Enqueue(t);
                        }
                        #endregion
                    }
                    break;
                // Gift frames carry the gift code in itemType, which is passed on to GiftItem
                // along with the count, the timestamp and the platform catalog.
                case "gift":
                    {
                        #region send
                        string itemType = resJson[Common.TEXT("msg")][Common.TEXT("itemType")].ToString();
                        string userid = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("uid")].ToString();
                        string username = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("username")].ToString().Trim();
                        // A blank user name falls back to the uid so that the gift still has a
                        // visible sender.
                        if (string.IsNullOrEmpty(username)) username = userid;
                        // int.Parse throws on a missing or non-integer count, which abandons this
                        // frame.
                        int num = int.Parse(resJson[Common.TEXT("msg")][Common.TEXT("number")].ToString());
                        DateTime time = DateTime.Now;
                        DateTime.TryParse(resJson[Common.TEXT("msg")][Common.TEXT("time")].ToString(),out time);
                        // The parsed time is turned into a Unix timestamp for GiftItem.
                        long rtime = Common.DateTimeToUnixTimestamp(time);
                        string userGrade1 = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("grade")].ToString();
                        string userGrade = resJson[Common.TEXT("msg")][Common.TEXT("user")][Common.TEXT("newGrade")].ToString();
                        string roleValue = "";

                        if (data.Contains(Common.TEXT("\"medal\":")))
                        {
                            try
                            {
                                string level, name;
                                level = resJson[Common.TEXT("medal")][Common.TEXT("level")].ToString();
                                name = resJson[Common.TEXT("medal")][Common.TEXT("name")].ToString();
                                roleValue = string.Format(Common.TEXT("{0}{1}"), name, level);
                            }
                            catch { }
                        }
                        GiftItem t = new GiftItem(resJson.ToString(), username, itemType, num, 1, rtime, platform);
                        t.userGrade = userGrade;
                        string lvImg = "";
                        int gr = -1;
                        int.TryParse(t.userGrade, out gr);
                        // Same icon bands as chat: above 121 ♕, 92–121 ♔, 62–91 ☼, 32–61 ☾, 2–31
                        // ★.
                        if (gr > 0)
                        {
                            if (gr > 121) lvImg = Common.TEXT("♕");
                            else if (gr > 91) lvImg = Common.TEXT("♔");
                            else if (gr > 61) lvImg = Common.TEXT("☼");
                            else if (gr > 31) lvImg = Common.TEXT("☾");
                            else if (gr > 1) lvImg = Common.TEXT("★");
                        }
                        t.userGradeShow = string.Format(Common.TEXT("[{0}{1}]"), lvImg, userGrade);
                        if (!string.IsNullOrEmpty(roleValue)) t.userGradeShow += string.Format(Common.TEXT("[{0}]"), roleValue);
                        // Gifts go onto the same locked queue as chat, so both are handled in
                        // arrival order.
                        lock (danmus)
                        {
                            danmus.Enqueue(t);
                        }
                        #endregion
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Closes the current socket if there is one. Exceptions from Close are swallowed, so it is
        /// safe to call during teardown whatever state the socket is in.
        /// </summary>
        public void disconnectSocket()
        {
            try
            {
                if (ws != null)
                    ws.Close();
            }
            catch (Exception) //关闭Session的时候出现异常，其实有关闭过了，所以不用处理 
            {
                return;
            }
        }
        #endregion

        /// <summary>
        /// Polls the room status service at most once per refreshTime, and only when
        /// isNeedRefreshRoominfo is set. It copies the gift total, online count and subscriber
        /// count into room, then calls base.refreshRoom.
        /// </summary>
        void refreshRoomInfo()
        {
            if (!isNeedRefreshRoominfo) return;
            long nowTime = Common.GetTimeStamp();
            if (nowTime - infoRefreshTime >= refreshTime)
            {
                try
                {
                    // The timestamp is recorded before the request, so a failed or unusable
                    // response still waits a full interval before the next try.
                    infoRefreshTime = nowTime;
                    string url = string.Format(Common.TEXT("http://roomapicdn.plu.cn/room/roomstatus?pagetype=live&profileField=1&roomid={0}&callback=_c_1qndy8"), roomId);
                    string returnJson = Common.HttpGetConnectToServer(url);
                    // The response is JSONP. The JSON is taken from the first "{" to just before
                    // the last ")", so "_c_1qndy8({...});" becomes "{...}". A response without
                    // "({" is skipped.
                    if (returnJson.IndexOf(Common.TEXT("({")) >= 0)
                    {
                        returnJson = returnJson.Substring(returnJson.IndexOf(Common.TEXT("{")));
                        returnJson = returnJson.Substring(0, returnJson.LastIndexOf(Common.TEXT(")")));
                    } else
                    {
                        return;
                    }
                    JObject jObject = (JObject)JsonConvert.DeserializeObject(returnJson);

                    string giftTotal = jObject[Common.TEXT("FlowerCount")].ToString();
                    // TryParse writes 0 into the room field when the text does not parse, so a bad
                    // value resets the stat rather than keeping the old one.
                    double.TryParse(giftTotal, out room.GiftTotal);

                    string onlinePopularity = jObject[Common.TEXT("OnlineCount")].ToString();
                    long.TryParse(onlinePopularity, out room.OnlineView);

                    string fans = jObject[Common.TEXT("RoomSubscribeCount")].ToString();
                    long.TryParse(fans, out room.Fans);
                    // The base refresh runs only after all three fields are written, and is
                    // skipped when any lookup throws.
                    base.refreshRoom();
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
                infoRefreshTime = nowTime;
            }
        }

        #region 关于发送弹幕

        /// <summary>
        /// Reports whether sending is possible. It requires a cookie for the send host, a
        /// resolvable roomId, a cookie for the user-info API, and a user-info response whose
        /// username is a real account. On success it sets SenderName. Any exception counts as not
        /// logged in.
        /// </summary>
        public override bool CheckCookie(string url)  //Login remote
        {
            try
            {
                string sendCookie = Common.GetCookies(sendBaseURL);
                if (string.IsNullOrEmpty(sendCookie))
                {
                    return false;
                }
                // The room id is resolved here when main has not run yet, because Send needs it
                // for the group parameter.
                if (roomId == -1)
                {
                    GetRoomID();
                }
                if (roomId == -1) return false;
                string cookieURL = Common.TEXT("http://star.api.plu.cn/api/user/getcurrentuserinfo");
                string cookie = Common.GetCookies(cookieURL);
                if (string.IsNullOrEmpty(cookie))
                {
                    return false;
                }

                string sendContent = Common.HttpGetConnectToServer(cookieURL, cookie);
                JObject jcontetnt = null;
                jcontetnt = (JObject)JsonConvert.DeserializeObject(sendContent);
                string tempSenderName = jcontetnt[Common.TEXT("username")].ToString();
                SenderName = tempSenderName;
                // "用户(0)" is the name the API returns when not logged in. SenderName is then set
                // to "未获得" so the UI does not show the placeholder.
                if (SenderName == "用户(0)") //没登陆上的
                {
                    SenderName = "未获得";
                    return false;
                }
            }
            catch (Exception er)
            {
                Log(er.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one chat message over HTTP GET and returns true only when the response looks like
        /// a posted message. The user sees errors for a missing login cookie, failure, or masked
        /// content.
        /// </summary>
        public override bool Send(string url, string message)
        {
            try
            {
                cd = 3;
                // The message is filtered first and then cut to SendMaxLength characters, so the
                // limit applies to the filtered text.
                message = Common.FilterUncommonForLongzhu(message);
                if (message.Length > SendMaxLength) message = message.Substring(0, SendMaxLength);

                string sendCookie = Common.GetCookies(sendBaseURL);
                if (string.IsNullOrEmpty(sendCookie)) //Get cookie 
                {
                    error(Common.TEXT("请检查发言账号登陆状态"));
                    return false;
                }

                int r = roomId;
                // For this one room URL a fixed group number replaces roomId. Every other URL uses
                // the scraped id.
                if (url == Common.TEXT("http://star.longzhu.com/743205"))
                {
                    r = 479860;
                }
                // The Referer header names the room page, built from the room name and not the
                // numeric id.
                string h = Common.TEXT("Referer: http://star.longzhu.com/") + room.RoomName;

                string sendUrl = string.Format(Common.TEXT("http://mb.tga.plu.cn/chatroom/sendmsg2?group={0}&content={1}&&callback=jQuer{2}"), r, message, Common.GetTimeStamp2(), Common.GetTimeStamp());
                string returnJson = Common.HttpGetConnectToServerForLongzhu(sendUrl, sendCookie, h);
                // Success is recognised by a "via" field in the response. Anything else is logged
                // and reported as a failed send.
                if (returnJson.IndexOf("\"via\":") == -1)
                {
                    error(Common.TEXT("发送失败。"));
                    Log(returnJson);
                    return false;
                }
                // A "*****" in the echoed response means the platform masked banned words. That is
                // reported as a failure even though the request went through.
                if (returnJson.IndexOf(Common.TEXT("*****")) >= 0)
                {
                    error(Common.TEXT("发送内容包含平台违规关键词，显示为***"));
                    Log(returnJson);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
                return false;
            }

            return true;
        }
        #endregion

    }


}
