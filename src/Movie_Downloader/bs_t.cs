/*
 * Reads bits most significant first from a byte array and parses an H.264 sequence parameter set
 * to get the picture width and height. The constructor drops the first byte, the NAL unit header,
 * and positions the cursor at the start of the rest. Reads past the end return zero bits instead
 * of failing. The Exp-Golomb readers build on the single-bit reader. ParseSPS consumes the fields
 * in stream order and keeps only those needed for the size.
 */
using System.Windows;

namespace Movie_Downloader
{
    public class bs_t
    {
        /// <summary>
        /// p holds the payload without its first byte. cur is the current byte index, and bits_left
        /// counts the unread bits in p[cur], where 8 means none of that byte has been read.
        /// </summary>
        private byte[] p;
        private int end, cur;
        byte bits_left;



        public bs_t(byte[] data)
        {
            // data must hold at least one byte; an empty array makes the size negative and the
            // constructor throws.
            p = new byte[data.Length - 1];
            for (int i = 0; i < data.Length - 1; i++)
            {
                p[i] = data[i + 1];
            }
            cur = 0;
            // The end marker is the length of the copied payload, so reading stops after its last
            // byte.
            end = p.Length;
            bits_left = 8;

        }
        uint bs_byte_aligned()
        {
            if (bits_left == 8)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        uint bs_eof()
        {
            if (cur >= end)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        int bs_pos()
        {
            return cur;
        }

        uint bs_read_u1()
        {
            uint r = 0;
            if (bs_eof() == 1)
            {
                // Past the end, every bit reads as 0.
                return 0;
            }

            bits_left--;
            // Bits are taken from the most to the least significant, so the first read returns bit
            // 7 of p[cur].
            r = (byte)((p[cur] >> bits_left) & 0x01);
            if (bits_left == 0)
            {
                cur++;
                bits_left = 8;
            }
            return r;

        }

        uint bs_read_u(int n)
        {
            uint r = 0;
            int i;
            for (i = 0; i < n; i++)
                r |= (bs_read_u1() << (n - i - 1));
            return r;
        }
        uint bs_read_f(int n) { return bs_read_u(n); }
        uint bs_read_u8() { return bs_read_u(8); }
        /// <summary>
        /// Unsigned Exp-Golomb: counts leading zero bits up to the first 1 (capped at 32 and at the
        /// end of data), then reads that many bits and adds 2^i - 1. Example: bits 00101 give i =
        /// 2, then 01 = 1, so the result is 1 + 3 = 4. A lone 1 gives 0.
        /// </summary>
        uint bs_read_ue()
        {
            int r = 0;
            int i = 0;
            while ((bs_read_u1() == 0) && (i < 32) && (bs_eof() == 0))
            {
                i++;
            }
            r = (int)bs_read_u(i);
            r += (1 << i) - 1;
            return (uint)r;
        }

        /// <summary>
        /// Maps code numbers to signed values: 0 → 0, 1 → 1, 2 → -1, 3 → 2, 4 → -2.
        /// </summary>
        int bs_read_se()
        {
            int r = (int)(bs_read_ue());
            if ((r & 0x01) == 1)
            {
                r = (r + 1) / 2;
            }
            else
            {
                r = -(r / 2);
            }
            return r;
        }

        /// <summary>
        /// Reads a scaling list and discards it, so the cursor lands past it. Once nextScale
        /// reaches 0, no more deltas are read for the rest of the list.
        /// </summary>
        void read_scaling_list(int sizeOfScalingList)
        {
            int j;
            int lastScale = 8;
            int nextScale = 8;
            for (j = 0; j < sizeOfScalingList; j++)
            {
                
                if (nextScale != 0)
                {
                    int delta_scale = bs_read_se();
                    // Example: lastScale 8 and delta -8 give (8 - 8 + 256) % 256 = 0, which stops
                    // further reads.
                    nextScale = (lastScale + delta_scale + 256) % 256;
                }
                lastScale = (nextScale == 0) ? lastScale : nextScale;
            }
        }

        public void ParseSPS(ref uint width, ref uint height)
        {
            uint frame_crop_left_offset = 0;
            uint frame_crop_right_offset = 0;
            uint frame_crop_top_offset = 0;
            uint frame_crop_bottom_offset = 0;

            int i;

            // After profile_idc come the constraint flags, the rest of that byte, level_idc and
            // the parameter set id. Only the profile is kept.
            uint profile_idc = bs_read_u8();
            bs_read_u1();
            bs_read_u1();
            bs_read_u1();
            bs_read_u1();
            bs_read_u(4);
            bs_read_u8();
            bs_read_ue();
            // Only the High profiles (and the scalable, multiview and depth ones built on them)
            // carry chroma, bit depth and scaling-matrix fields, which must be consumed before
            // the common fields.
            switch (profile_idc)
            {
                case 100:
                case 110:
                case 122:
                case 144:
                case 244:
                case 44:
                case 83:
                case 86:
                case 118:
                case 128:
                case 138:
                case 139:
                case 134:
                case 135:
                    {
                        uint chroma_format_idc = bs_read_ue();
                        // Format 3 carries an extra separate-colour-plane flag.
                        if (chroma_format_idc == 3)
                        {
                            bs_read_u1();
                        }
                        // Luma and chroma bit depths and the transform bypass flag are skipped.
                        bs_read_ue();
                        bs_read_ue();
                        bs_read_u1();
                        uint seq_scaling_matrix_present_flag = bs_read_u1();
                        if (seq_scaling_matrix_present_flag != 0)
                        {
                            for (i = 0; i < 8; i++)
                            {
                                uint seq_scaling_list_present_flag = bs_read_u1();
                                if (seq_scaling_list_present_flag != 0)
                                {
                                    // The first six lists have 16 entries (4×4) and the last two
                                    // have 64 (8×8).
                                    if (i < 6)
                                        read_scaling_list(16);
                                    else
                                        read_scaling_list(64);
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            // The frame number size field is skipped, then the picture order count type is read.
            bs_read_ue();
            uint pic_order_cnt_type = bs_read_ue();
            uint num_ref_frames_in_pic_order_cnt_cycle;
            // Type 0 carries one size field. Type 1 carries a flag, two offsets and a list of
            // per-frame offsets. Other types carry nothing here.
            if (pic_order_cnt_type == 0)
            {
                bs_read_ue();
            }
            else if (pic_order_cnt_type == 1)
            {
                bs_read_u1();
                bs_read_se();
                bs_read_se();
                num_ref_frames_in_pic_order_cnt_cycle = bs_read_ue();
                for (i = 0; i < num_ref_frames_in_pic_order_cnt_cycle; i++)
                    bs_read_se();
            }

            // Reference frame count and the frame number gap flag are skipped.
            bs_read_ue();
            bs_read_u1();
            uint pic_width_in_mbs_minus1 = bs_read_ue();
            uint pic_height_in_map_units_minus1 = bs_read_ue();
            uint frame_mbs_only_flag = bs_read_u1();
            // When frames may be field-coded, an adaptive frame/field flag follows.
            if (frame_mbs_only_flag == 0)
                bs_read_u1();

            // Skips the direct 8x8 inference flag.
            bs_read_u1();

            uint frame_cropping_flag = bs_read_u1();
            if (frame_cropping_flag != 0)
            {
                frame_crop_left_offset = bs_read_ue();
                frame_crop_right_offset = bs_read_ue();
                frame_crop_top_offset = bs_read_ue();
                frame_crop_bottom_offset = bs_read_ue();

            }


            // The VUI present flag is read, and nothing after it is parsed.
            bs_read_u1();

            // Crop offsets count in two-pixel units. For example, 119 + 1 macroblocks give 1920,
            // and with no cropping the width stays 1920.
            width = ((pic_width_in_mbs_minus1 + 1) * 16) - (frame_crop_left_offset * 2) - (frame_crop_right_offset * 2);
            // Field-coded streams (flag 0) double the map-unit height and the crop unit. For
            // example, 67 + 1 map units at frame-only gives 68 × 16 = 1088, and cropping 4 at the
            // bottom gives 1080; field-coded, 33 + 1 map units and cropping 2 give the same.
            height = ((2 - frame_mbs_only_flag) * (pic_height_in_map_units_minus1 + 1) * 16) - ((2 - frame_mbs_only_flag) * frame_crop_top_offset * 2) - ((2 - frame_mbs_only_flag) * frame_crop_bottom_offset * 2);

        }


    }

}
