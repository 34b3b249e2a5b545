using System;
using System.Collections.Generic;

namespace Platforms
{
    /// <summary>
    /// 平台礼物
    /// </summary>
    public class PlatformGift
    {
        public string name;
        public string nickname;
        public double price;
        public bool isFree;
        public string specValue = "";

        public PlatformGift(string name, string nickname, double price, bool isFree)
        {
            this.name = name;
            this.nickname = nickname;
            this.price = price;
            this.isFree = isFree;
        }
    }

    /// <summary>
    /// 平台信息：礼物列表与单位
    /// </summary>
    public class PlatformInfo
    {
        public List<PlatformGift> gifts = new List<PlatformGift>();
        public string DefaultGiftUnit = "";
        public string freeGiftUnit = "";
        public string payGiftUnit = "";
        public bool canSend;

        /// <summary>
        /// 按礼物id或名称查找
        /// </summary>
        public bool isGiftExist(string idOrName)
        {
            return find(idOrName) != null;
        }

        /// <summary>
        /// 按礼物id或名称取得礼物，未知的礼物以其名称、价格0返回
        /// </summary>
        public PlatformGift GetGift(string idOrName)
        {
            PlatformGift gift = find(idOrName);
            return gift ?? new PlatformGift(idOrName, idOrName, 0, false);
        }

        private PlatformGift find(string idOrName)
        {
            lock (gifts)
            {
                return gifts.Find(g => g.name == idOrName) ?? gifts.Find(g => g.nickname == idOrName);
            }
        }
    }

    /// <summary>
    /// 房间信息
    /// </summary>
    public class RoomInfo
    {
        public string RoomName = "";
        public string RoomID = "";
        public long OnlineView;
        public long Fans;
        public double GiftTotal;
    }
}
