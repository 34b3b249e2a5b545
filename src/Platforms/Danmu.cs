using System;

namespace Platforms
{
    /// <summary>
    /// 队列里的一条消息
    /// </summary>
    public class Danmu
    {
        public string ori;
        public string userGrade = "";
        public string userGradeShow = "";
        public string userGradeName = "";

        public Danmu(string ori)
        {
            this.ori = ori;
        }
    }

    /// <summary>
    /// 弹幕
    /// </summary>
    public class DanmuItem : Danmu
    {
        public string userName;
        public string userId;
        public Base.ClientPlatformType clientPlatformType;
        public Base.RoleType roleType;
        public string content;

        public DanmuItem(string ori, string userName, string userId, Base.ClientPlatformType clientPlatformType, Base.RoleType roleType, string content)
            : base(ori)
        {
            this.userName = userName;
            this.userId = userId;
            this.clientPlatformType = clientPlatformType;
            this.roleType = roleType;
            this.content = content;
        }
    }

    /// <summary>
    /// 礼物
    /// </summary>
    public class GiftItem : Danmu
    {
        public string userName;
        public string giftName;
        public int giftNumber;
        public int combo;
        public long time;
        public PlatformGift gift;

        public GiftItem(string ori, string userName, string giftName, int giftNumber, int combo, PlatformInfo platform)
            : this(ori, userName, giftName, giftNumber, combo, global::Danmu.Common.GetTimeStamp(), platform)
        {
        }

        public GiftItem(string ori, string userName, string giftName, int giftNumber, int combo, long time, PlatformInfo platform)
            : base(ori)
        {
            this.userName = userName;
            this.giftName = giftName;
            this.giftNumber = giftNumber;
            this.combo = combo;
            this.time = time;
            this.gift = platform.GetGift(giftName);
        }
    }

    /// <summary>
    /// 进入房间
    /// </summary>
    public class JoinRoomItem : Danmu
    {
        public string userName;
        public string ct;
        public string extra;
        public string userId;
        public int level;
        public string info;
        public Base.ClientPlatformType clientPlatformType;

        public JoinRoomItem(string ori, string userName, string ct, string extra, string userId, int level, string info, Base.ClientPlatformType clientPlatformType)
            : base(ori)
        {
            this.userName = userName;
            this.ct = ct;
            this.extra = extra;
            this.userId = userId;
            this.level = level;
            this.info = info;
            this.clientPlatformType = clientPlatformType;
        }
    }
}
