/*
 * Drives one ear's hearing aid through a SoundDesigner product manager. It loads the library and
 * walks the connection through close, open, chip detection and init. It caches every memory's
 * parameters and reads or writes them in background tasks. Audiogram values live in three 13-slot
 * arrays that can be loaded from or saved to JSON, or packed with the serial into a 512-byte
 * manufacturer block. The fitting code turns the audiogram into low, mid and high Fig6 targets,
 * then changes gain parameters and queries the frequency-response graph until the output at each
 * channel's centre meets its target. Many device calls return early unless m_LastOp reached the
 * right state, so init_sys and detect_ha must run first.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Diagnostics;
using Microsoft.Win32;
using System.Management;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanvotia
{
    /// <summary>
    /// All device calls go through my_pm on the port held in Ear. The caches, audiogram arrays and
    /// targets below are filled by the methods of this class and read by callers.
    /// </summary>
    internal class HA3000
    {
        /// <summary>
        /// Null until load_product runs, and null again after jh_close. jh_open and init_sys
        /// recreate it. The graph and parameter methods need it non-null, which init_sys
        /// guarantees.
        /// </summary>
        public SoundDesigner.Samples.ProductManager my_pm = null;
        /// <summary>
        /// The last background read or write that was started, so a caller can wait for it.
        /// </summary>
        public Task last_task = null;
        /// <summary>
        /// Parameter caches for up to eight audio memories. init_sys allocates each one with 1024
        /// parameter slots, and cache_params needs total_audiomemories to be at most eight.
        /// </summary>
        public HAMemory[] arr_mems = new HAMemory[8];
        /// <summary>
        /// Cache of the system parameter list, kept under memory index -2. get_parameter_ha and
        /// restoreparam_from_cache use the same index for the system list.
        /// </summary>
        public HAMemory sysmem = new HAMemory();
        /// <summary>
        /// Per-memory notes filled by parse_memenv_string; always eight entries, empty when not
        /// given.
        /// </summary>
        public string[] arr_mems_note = new string[8];
        /// <summary>
        /// One '|'-joined gain curve per input level of 50, 65, 80 and 90 dB, in that order, filled
        /// by load_frgraph.
        /// </summary>
        public string[] arr_frgraphs = new string[4];
        public string[] arr_iographs = new string[7]; // in/out 0-48,low,mid,high
        /// <summary>
        /// Filled by load_noisegraph in the same level order as arr_frgraphs.
        /// </summary>
        public string[] arr_noisegraphs = new string[4];
        /// <summary>
        /// calc_target_array_fig6 stores 13 values in each entry, formatted with two decimals and
        /// joined by '|'.
        /// </summary>
        public string[] arr_target = new string[3];  // low/mid/high 每频率的适配目标值

        /// <summary>
        /// Positions in g_FreqList closest to the 13 audiogram frequencies. For example, 72 gives
        /// 1000 and 144 gives 8000, while 13 gives 185, the list entry next to 187.
        /// </summary>
        public int[] arr_ag_freqs_idx = new int[13] { 0, 13, 24, 38, 48, 62, 72, 86, 96, 110, 120, 134, 144};
        /// <summary>
        /// Holds 149 frequencies from 125 to 9000 Hz once init_freq_list runs; all zeros before
        /// init_sys.
        /// </summary>
        public int[] g_FreqList = new int[149];
        public string[] arr_ag_freqs = new string[13] { "125", "187", "250", "375", "500", "750", "1k", "1.5k", "2k", "3k", "4k", "6k", "8k" };
        /// <summary>
        /// Air-conduction, bone-conduction and UCL values in dB, one per arr_ag_freqs slot. -99
        /// marks a slot as unset, and encode_part_ag_array drops anything at or below -90.
        /// </summary>
        public int[] arr_ag_acs = new int[13] { -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99 };
        public int[] arr_ag_bcs = new int[13] { -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99 };
        public int[] arr_ag_ucls = new int[13] { -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99, -99 };
        public int scratch_ag = 0;

        // add General Idx
        public int total_audiomemories = 6;
        /// <summary>
        /// Number of WDRC channels the fitting loops walk. nearest_freq and freq2ch read
        /// total_channels - 1 crossover parameters and put 16000 Hz above the last one.
        /// </summary>
        public int total_channels = 16;
        
        /// <summary>
        /// Last audiogram block decoded by jh_readscratch.
        /// </summary>
        private  Scratch_ag scratch_aginfo;
        

        /// <summary>
        /// jh_readscratch fills this from the first 32 bytes of the manufacturer block, and
        /// jh_burnscratch writes it back there.
        /// </summary>
        public string disp_serial = "";
        
        /// <summary>
        /// Defaults come from settings; load_product overwrites both with the values the loaded
        /// library reports.
        /// </summary>
        public int lib_id = Properties.Settings.Default.def_libid;
        public int product_id = Properties.Settings.Default.def_prodid;
        public string lib_name = "E7160SL";
        int hybrid_id = 0;

        /// <summary>
        /// EQ crossover frequencies in Hz from cache_crossover_freqs; jh_autofit_eq scans them in
        /// index order.
        /// </summary>
        private int[] arr_eqfreqs = new int[48];
        /// <summary>
        /// WDRC crossover frequencies in Hz; 0 marks a parameter that was not found.
        /// </summary>
        private int[] arr_wdrcfreqs = new int[16];


        /// <summary>
        /// Port this object talks on. init_sys and detect_ha set it from earid, 0 for left and 1
        /// for right.
        /// </summary>
        public SDLib.CommunicationPort Ear;

        /// <summary>
        /// Fig6 targets in dB over the 13 audiogram frequencies. The fitting code pairs high with
        /// 80 dB input, mid with 65 and low with 50.
        /// </summary>
        public double[] high_target;
        public double[] mid_target;
        public double[] low_target;

        /// <summary>
        /// Connection progress. Only jh_open, jh_whichchip and jh_init advance it, each from the
        /// state the previous step sets. init_sys and detect_ha reset it to OP_CLOSE.
        /// </summary>
        public OP_STATE m_LastOp;
        private short m_ControlMemory;
        
        // 一些冗余变量
        
        public string disp_prod_name;
        public string disp_mems;
        public string disp_hybridname;
        public string disp_lastop;

        //integrated
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Marks every slot of all three audiogram arrays unset (-99). parse_json_ag calls it so
        /// that slots missing from the JSON do not keep old values.
        /// </summary>
        public void init_ag_arr()
        {
            for (int i = 0; i < 13; i++)
            {
                arr_ag_acs[i] = -99;
                arr_ag_bcs[i] = -99;
                arr_ag_ucls[i] = -99;
            }
        }

        /// <summary>
        /// Splits a '|'-separated string into the eight memory notes. Missing parts become empty
        /// and parts past the eighth are ignored, so "a|b" gives "a", "b" and six empty notes.
        /// </summary>
        public void parse_memenv_string(string str)
        {
            string[] arr = str.Split('|');
            int arr_len = arr.Length;

            for (int i = 0; i < 8; i++)
            {
                arr_mems_note[i] = "";
                if (i < arr_len)
                    arr_mems_note[i] = arr[i];
            }
        }
        /// <summary>
        /// Expects a JSON array whose first three elements are arrays of [key, value] pairs: air
        /// conduction, bone conduction and UCL. Later elements are ignored. decode_part_ag_array
        /// turns each pair into a slot and a dB value, and a slot outside 0..12 throws.
        /// </summary>
        public void parse_json_ag(string str)
        {
            this.init_ag_arr();

            JArray jdata = JArray.Parse(str);
            // ac bc uc
            JToken a_part = jdata[0];
            JToken b_part = jdata[1];
            JToken u_part = jdata[2];
            foreach (JToken x in a_part)
            {
                int[] ag_pair = decode_part_ag_array(x);

                int k = ag_pair[0];
                int v = ag_pair[1];
                arr_ag_acs[k] = v;
            }
            foreach (JToken x in b_part)
            {
                int[] ag_pair = decode_part_ag_array(x);

                int k = ag_pair[0];
                int v = ag_pair[1];
                arr_ag_bcs[k] = v;
            }
            foreach (JToken x in u_part)
            {
                int[] ag_pair = decode_part_ag_array(x);
                int k = ag_pair[0];
                int v = ag_pair[1];
                arr_ag_ucls[k] = v;
            }


        }
        /// <summary>
        /// The key is doubled and rounded to a slot; the value is rounded to whole dB. Decimal
        /// Math.Round sends midpoints to the even neighbour. Example: ["3", "40.4"] gives slot 6
        /// (1k in arr_ag_freqs) and 40, and a key of 2.25 doubles to 4.5 and rounds to 4. Parsing
        /// uses the current culture, as the ToString in encode_part_ag_array does, so the two
        /// agree.
        /// </summary>
        public int[] decode_part_ag_array(JToken ag_pair)
        {
            // 返回频率的idx 和 用比对映射过的值
            // 5000/2=2500 int
            // 将2500 映射到 index 10
            string s_idx = ag_pair[0].ToString();
            string s_val = ag_pair[1].ToString();
            decimal k = Convert.ToDecimal(s_idx);
            decimal v = Convert.ToDecimal(s_val);
            int slot_idx = (int)Math.Round(k * 2, 0);
            int db_val = (int)Math.Round(v, 0);
            int[] r = new int[2];
            r[0] = slot_idx;
            r[1] = db_val;
            return r;

        }
        /// <summary>
        /// Turns one 13-slot array into [key, value] string pairs, the inverse of
        /// decode_part_ag_array. The key is the slot halved, so slot 6 becomes "3" and slot 1
        /// becomes "0.5". Slots at or below -90 are left out, so an all-unset array encodes as [].
        /// </summary>
        public JArray encode_part_ag_array(int[] arr)
        {
            JArray arr_all = new JArray();
            //  索引 在数组的每一个dbLevel中 -999 为数值表示的无穷小 代表这个频率没有设置
            for (int i = 0; i < 13; i++)
            {
                if (arr[i] <= -90) continue;
                // 频率的映射值;
                string freq_s = (Math.Round(i * 0.5d, 1)).ToString();
                // dbLevel;
                string dblevel_s = (arr[i]).ToString();

                JArray ag_pair = new JArray();
                ag_pair.Add(freq_s);
                ag_pair.Add(dblevel_s);
                arr_all.Add(ag_pair);

            }

            return arr_all;
        }
        /// <summary>
        /// Produces a five-element JSON array: the AC, BC and UCL pairs followed by two empty
        /// arrays. With only the 1k air value set to 40 the result is [[["3","40"]],[],[],[],[]].
        /// parse_json_ag reads back only the first three elements.
        /// </summary>
        public string encode_json_ag()
        {
            JArray jdata = new JArray();

            JArray arr_ac = encode_part_ag_array(arr_ag_acs);
            jdata.Add(arr_ac);

            JArray arr_bc = encode_part_ag_array(arr_ag_bcs);
            jdata.Add(arr_bc);

            JArray arr_uc = encode_part_ag_array(arr_ag_ucls);
            jdata.Add(arr_uc);
            //
            jdata.Add(new JArray());
            jdata.Add(new JArray());
            string json_str = JsonConvert.SerializeObject(jdata);
            return json_str;
        }
        /// <summary>
        /// Only records the ids, and the library name in settings. The next load_product, run by
        /// init_sys or by jh_open after jh_close, reads that name to pick the library file.
        /// </summary>
        public void change_libid(int libid, int prodid, string libname)
        {
            this.lib_id = libid;
            this.product_id = prodid;
            lib_name = libname;
            Lanvotia.Properties.Settings.Default.libname = libname;
        }
        /// <summary>
        /// Prepares this object for an ear. earid 0 or 1 selects the port; any other value keeps
        /// the previous Ear. jh_close nulls my_pm, so load_product always runs here. All eight
        /// memory caches and the system cache are then reallocated, and crossover frequencies are
        /// read from the new product. It does not open the port; detect_ha does that. Returns 1 on
        /// every path.
        /// </summary>
        public int init_sys(int earid)
        {
            if (earid == 0)
                Ear = SDLib.CommunicationPort.Left;
            if (earid == 1)
                Ear = SDLib.CommunicationPort.Right;

            init_freq_list();
            m_LastOp = OP_STATE.OP_CLOSE;
            m_ControlMemory = -1;

            jh_close();
            if (my_pm == null)
                load_product();

            for (int i = 0; i < 8; i++)
            {
                arr_mems[i] = new HAMemory();
                arr_mems[i].mem_idx = i;
                arr_mems[i].arr_parameters = new HAParameter[1024];
            }
            sysmem = new HAMemory();
            sysmem.mem_idx = -2;
            sysmem.arr_parameters = new HAParameter[1024];

            // Needs my_pm from load_product above, since it looks up crossover parameters by name.
            this.cache_crossover_freqs();
            return 1;
        }

        /// <summary>
        /// Runs the full connection chain from a closed state. jh_open, jh_whichchip and jh_init
        /// each advance m_LastOp only if the previous step succeeded, so reaching OP_INIT means all
        /// three worked. Only then is the manufacturer block read for the serial and audiogram. The
        /// top window is refreshed for the ear in both cases, and the method returns 1 either way.
        /// </summary>
        public int detect_ha(int earid)
        {
            if (earid == 0)
                Ear = SDLib.CommunicationPort.Left;
            if (earid == 1)
                Ear = SDLib.CommunicationPort.Right;

            m_LastOp = OP_STATE.OP_CLOSE;
            m_ControlMemory = -1;

            // Closing first drops my_pm, so jh_open builds a fresh product manager before opening
            // the port.
            jh_close();

            jh_open();
            jh_whichchip();
            jh_init();
            
            

            if (m_LastOp == OP_STATE.OP_INIT)
            {

                disp_lastop = "已连接";
                // 读取完整的 scratch 比如 芯片，capacity
                this.jh_readscratch();
            }
            else
            {
                disp_lastop = "未连接";
            }



            MainWindow.pTopWindow.refresh_top_earinfo(earid);
            return 1;

        }
        /// <summary>
        /// Fixed 149-point frequency table from 125 to 9000 Hz. get_freq_list hands out this same
        /// array, so callers see any later change to it.
        /// </summary>
        public void init_freq_list()
        {
            g_FreqList[0] = 125;
            g_FreqList[01] = 130; g_FreqList[02] = 133; g_FreqList[03] = 137; g_FreqList[04] = 140; g_FreqList[05] = 145; g_FreqList[06] = 150; g_FreqList[07] = 155; g_FreqList[08] = 160; g_FreqList[09] = 165;
            g_FreqList[10] = 170; g_FreqList[11] = 175; g_FreqList[12] = 180; g_FreqList[13] = 185; g_FreqList[14] = 190; g_FreqList[15] = 195; g_FreqList[16] = 200;

            g_FreqList[17] = 206; g_FreqList[18] = 212; g_FreqList[19] = 218; g_FreqList[20] = 224; g_FreqList[21] = 230; g_FreqList[22] = 237; g_FreqList[23] = 244; g_FreqList[24] = 250;
            g_FreqList[25] = 257; g_FreqList[26] = 265; g_FreqList[27] = 272; g_FreqList[28] = 280; g_FreqList[29] = 290; g_FreqList[30] = 300; g_FreqList[31] = 307; g_FreqList[32] = 315;
            g_FreqList[33] = 325; g_FreqList[34] = 335; g_FreqList[35] = 345; g_FreqList[36] = 355; g_FreqList[37] = 365; g_FreqList[38] = 375; g_FreqList[39] = 387; g_FreqList[40] = 400;
            g_FreqList[41] = 412; g_FreqList[42] = 425; g_FreqList[43] = 437; g_FreqList[44] = 450; g_FreqList[45] = 462; g_FreqList[46] = 475; g_FreqList[47] = 487; g_FreqList[48] = 500;
            g_FreqList[49] = 515; g_FreqList[50] = 530; g_FreqList[51] = 545; g_FreqList[52] = 560; g_FreqList[53] = 580; g_FreqList[54] = 600; g_FreqList[55] = 615; g_FreqList[56] = 630;
            g_FreqList[57] = 650; g_FreqList[58] = 670; g_FreqList[59] = 690; g_FreqList[60] = 710; g_FreqList[61] = 730; g_FreqList[62] = 750; g_FreqList[63] = 775; g_FreqList[64] = 800;
            g_FreqList[65] = 825; g_FreqList[66] = 850; g_FreqList[67] = 875; g_FreqList[68] = 900; g_FreqList[69] = 925; g_FreqList[70] = 950; g_FreqList[71] = 975; g_FreqList[72] = 1000;
            g_FreqList[73] = 1030; g_FreqList[74] = 1060; g_FreqList[75] = 1090; g_FreqList[76] = 1120; g_FreqList[77] = 1150; g_FreqList[78] = 1180; g_FreqList[79] = 1210; g_FreqList[80] = 1250;
            g_FreqList[81] = 1300; g_FreqList[82] = 1330; g_FreqList[83] = 1370; g_FreqList[84] = 1400; g_FreqList[85] = 1450; g_FreqList[86] = 1500; g_FreqList[87] = 1550; g_FreqList[88] = 1600;
            g_FreqList[89] = 1650; g_FreqList[90] = 1700; g_FreqList[91] = 1750; g_FreqList[92] = 1800; g_FreqList[93] = 1850; g_FreqList[94] = 1900; g_FreqList[95] = 1950; g_FreqList[96] = 2000;
            g_FreqList[97] = 2060; g_FreqList[98] = 2120; g_FreqList[99] = 2180; g_FreqList[100] = 2240; g_FreqList[101] = 2300; g_FreqList[102] = 2370; g_FreqList[103] = 2440; g_FreqList[104] = 2500;
            g_FreqList[105] = 2570; g_FreqList[106] = 2650; g_FreqList[107] = 2720; g_FreqList[108] = 2800; g_FreqList[109] = 2900; g_FreqList[110] = 3000; g_FreqList[111] = 3070; g_FreqList[112] = 3150;
            g_FreqList[113] = 3250; g_FreqList[114] = 3350; g_FreqList[115] = 3450; g_FreqList[116] = 3550; g_FreqList[117] = 3650; g_FreqList[118] = 3750; g_FreqList[119] = 3870; g_FreqList[120] = 4000;
            g_FreqList[121] = 4120; g_FreqList[122] = 4250; g_FreqList[123] = 4370; g_FreqList[124] = 4500; g_FreqList[125] = 4620; g_FreqList[126] = 4750; g_FreqList[127] = 4870; g_FreqList[128] = 5000;
            g_FreqList[129] = 5150; g_FreqList[130] = 5300; g_FreqList[131] = 5450; g_FreqList[132] = 5600; g_FreqList[133] = 5800; g_FreqList[134] = 6000; g_FreqList[135] = 6150; g_FreqList[136] = 6300;
            g_FreqList[137] = 6500; g_FreqList[138] = 6700; g_FreqList[139] = 6900; g_FreqList[140] = 7100; g_FreqList[141] = 7300; g_FreqList[142] = 7500; g_FreqList[143] = 7750; g_FreqList[144] = 8000;
            g_FreqList[145] = 8250; g_FreqList[146] = 8500; g_FreqList[147] = 8750; g_FreqList[148] = 9000;
        }

        /// <summary>
        /// Marks both ears in MyConfig closed, not only this one, and releases the product manager.
        /// This object's own m_LastOp is left as it is.
        /// </summary>
        public void jh_close()
        {


            MyConfig.m_ear[0].m_LastOp = OP_STATE.OP_CLOSE;
            MyConfig.m_ear[1].m_LastOp = OP_STATE.OP_CLOSE;

            if (my_pm != null)
            {
                my_pm.CloseProduct();
                my_pm = null;
            }
        }

        /// <summary>
        /// This opens the programmer on Ear, first making a product manager again when jh_close
        /// has released it.
        /// </summary>
        public void jh_open()
        {
            // Runs only from OP_CLOSE, so calling it on an open connection does nothing.
            if (m_LastOp != OP_STATE.OP_CLOSE)
                return;

            if (my_pm == null)
                load_product();
            // If the port fails to open, m_LastOp stays OP_CLOSE and the later chain steps return
            // at once.
            if (my_pm.open_port(this.Ear))
                m_LastOp = OP_STATE.OP_OPEN;
        }

        /// <summary>
        /// This creates the product manager on the library named in settings.
        /// </summary>
        private void load_product()
        {
                // The library file is the settings name plus ".library", so change_libid must run
                // before this to switch libraries. total_audiomemories follows the product's
                // memory count, which bounds cache_params, jh_readall and jh_burnall.
                my_pm = new SoundDesigner.Samples.ProductManager();
                string libfilename = Lanvotia.Properties.Settings.Default.libname + ".library";
                this.my_pm.Initialize(libfilename, 0, null, SoundDesigner.Samples.Constants.Programmer);
                SDLib.IProduct loaded_product = this.my_pm.getProduct();
                this.total_audiomemories = loaded_product.Memories.Count;
                this.disp_prod_name = this.my_pm.pd_desc;
                this.lib_id = this.my_pm.pd_libid;
                this.product_id = this.my_pm.pd_prodid;
        }

        /// <summary>
        /// Advances from OP_OPEN to OP_WHICHCHIP only when a chip name comes back; that name is
        /// also shown as the hybrid name.
        /// </summary>
        public void jh_whichchip()
        {
            if (m_LastOp != OP_STATE.OP_OPEN)
                return;

            string chip = my_pm.which_chip(this.Ear);
            if (chip != null)
            {
                disp_hybridname = chip;
                m_LastOp = OP_STATE.OP_WHICHCHIP;
            }
        }

        /// <summary>
        /// Last connection step. OP_INIT is the state that parameter reads, scratch access, memory
        /// switching and tones require.
        /// </summary>
        public void jh_init()
        {
            if (m_LastOp != OP_STATE.OP_WHICHCHIP)
                return;

            if (my_pm.init_device(this.Ear))
                m_LastOp = OP_STATE.OP_INIT;
        }
        public void reinit_sys()
        {

        }
        /// <summary>
        /// Makes mem_idx the current memory, then reads its parameters from non-volatile memory in
        /// a background task. After the read, cache_params refreshes the caches of every memory and
        /// the system list, not only mem_idx. Nothing happens unless the connection reached OP_INIT
        /// and the manager reports it is connected.
        /// </summary>
        public void jh_readone(int mem_idx)
        {

            if (m_LastOp != OP_STATE.OP_INIT)
                return;

            if (my_pm.IsConnected)
            {
                SDLib.IProduct p = my_pm.getProduct();
                p.CurrentMemory = mem_idx;
                // StartNew with an async lambda yields a task of a task. Unwrap gives a task that
                // completes only when the read and caching finish, and that is what last_task lets
                // callers wait on.
                last_task = Task.Factory.StartNew(async () =>
                {
                    MainWindow.pTopWindow.update_statusbar(2, "准备读取应用程序:" + mem_idx.ToString());

                    await my_pm.ReadParametersAsync(this.Ear, mem_idx, SoundDesigner.Samples.ProductManager.ReadWriteMode.NVM, null);


                    // cache results
                    this.cache_params();

                    MainWindow.pTopWindow.update_statusbar(2, "完成读取应用程序:" + mem_idx.ToString());


                }).Unwrap();


            }
        }

        /// <summary>
        /// This reads back the 512-byte block jh_burnscratch writes: the serial from the first 32
        /// bytes, and the audiogram when its markers frame the struct. Bytes go back through
        /// sbyte, so the unset -99 returns as -99.
        /// </summary>
        public void jh_readscratch()
        {
            if (m_LastOp != OP_STATE.OP_INIT)
                return;

            try
            {
                my_pm.init_manufacturing(this.Ear);
                Byte[] scratch_data = my_pm.getManufacturing().ReadManufacturerData(0, 512);
                // The serial takes bytes 0..31, decoded with the system default encoding; the zero
                // padding jh_burnscratch adds is trimmed.
                this.disp_serial = System.Text.Encoding.Default.GetString(scratch_data, 0, 32).TrimEnd('\0');

                // The audiogram struct starts at byte 35, with a two-byte marker at 33 and 34 and
                // another right after the struct. A block without both markers leaves the
                // audiogram arrays untouched.
                int ag_struct_sz = Marshal.SizeOf(typeof(Scratch_ag));
                if (scratch_data[33] == 0x73 && scratch_data[34] == 0x74 && scratch_data[ag_struct_sz + 35] == 0x73 && scratch_data[ag_struct_sz + 36] == 0x74)
                {
                    scratch_aginfo = Convertstruct.ByteToStructure<Scratch_ag>(scratch_data, 35);
                    for (int i = 0; i < 13; i++)
                    {
                        arr_ag_acs[i] = (sbyte)scratch_aginfo.arr_ac[i];
                        arr_ag_bcs[i] = (sbyte)scratch_aginfo.arr_bc[i];
                        arr_ag_ucls[i] = (sbyte)scratch_aginfo.arr_uc[i];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or decode error only goes to the trace; disp_serial and the arrays keep
                // whatever was set before the failure.
                Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Packs disp_serial and the three audiogram arrays into a 512-byte block and writes it at
        /// offset 0, in the layout jh_readscratch expects. Runs only in OP_INIT. Each dB value is
        /// cast to a byte unchecked, so -99 is stored as 157 and read back as -99 through sbyte.
        /// Only values from -128 to 127 come back unchanged.
        /// </summary>
        public void jh_burnscratch()
        {
            if (m_LastOp != OP_STATE.OP_INIT)
                return;


            int scratch_sz = 512;
            Byte[] scratch_data = new Byte[scratch_sz];
            Byte[] arr_serial = System.Text.Encoding.Default.GetBytes(this.disp_serial);
            int serial_sz = arr_serial.Length;
            // The serial is cut to 32 bytes or padded with zeros. Byte 32 stays zero, as do the
            // bytes after the end marker.
            for (int i = 0; i < 32; i++)
            {
                if (i < serial_sz)
                    scratch_data[i] = arr_serial[i];
                else
                    scratch_data[i] = 0x00;
            }// skip the check sum values

            Scratch_ag ag_struct = new Scratch_ag();
            ag_struct.arr_ac = new Byte[13];
            ag_struct.arr_bc = new Byte[13];
            ag_struct.arr_uc = new Byte[13];
            for (int i = 0; i < 13; i++)
            {
                ag_struct.arr_ac[i] = (Byte)arr_ag_acs[i];
                ag_struct.arr_bc[i] = (Byte)arr_ag_bcs[i];
                ag_struct.arr_uc[i] = (Byte)arr_ag_ucls[i];
            }
            var byteArray = Convertstruct.StructureToByte(ag_struct);
            int ag_struct_sz = byteArray.Length;
            // The check keeps both end markers, at ag_struct_sz + 35 and + 36, inside the block.
            // If it failed, the block would be written with the serial only.
            if (ag_struct_sz + 36 < scratch_sz)//16+3+13+13+3+13=61
            {
                scratch_data[33] = 0x73;
                scratch_data[34] = 0x74;
                for (int i = 0; i < ag_struct_sz; i++)
                {
                    scratch_data[i + 35] = byteArray[i];
                }



                scratch_data[ag_struct_sz + 35] = 0x73;
                scratch_data[ag_struct_sz + 36] = 0x74;
            }
            try
            {
                my_pm.init_manufacturing(this.Ear);
                SDLib.IManufacturing _manufacturing = my_pm.getManufacturing();
                _manufacturing.WriteManufacturerData(0, scratch_sz, scratch_data);


            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                // Unlike the read path, a write failure is also shown to the user.
                MessageBox.Show("写入听力图失败:" + ex.Message);

            }


        }

        /// <summary>
        /// Copies every parameter of memories 0..total_audiomemories-1, then the system list (-2),
        /// into HAParameter objects in enumeration order, so a slot index is the parameter's
        /// position in the product's list. The value goes into param_value, param_dblvalue or
        /// param_boolvalue by type. List and text-list types also get their entries as strings.
        /// init_sys must have allocated the 1024-slot arrays first.
        /// </summary>
        public void cache_params()
        {
            // read audio mems param
            int mem_count = 0;
            // 
            for (; mem_count < this.total_audiomemories; mem_count++)
            {
                SDLib.IParameterList mem_parameters = my_pm.get_ParameterList(mem_count);
                // 逐个參数解析

                IEnumerator enume = mem_parameters.GetEnumerator();
                int param_idx = 0;

                while (enume.MoveNext())
                {
                    SDLib.IParameter tmp_param = enume.Current as SDLib.IParameter;
                    arr_mems[mem_count].arr_parameters[param_idx] = new HAParameter();
                    arr_mems[mem_count].arr_parameters[param_idx].name = tmp_param.Id;
                    arr_mems[mem_count].arr_parameters[param_idx].title = tmp_param.Name;
                    arr_mems[mem_count].arr_parameters[param_idx].unit = tmp_param.Units;

                    SDLib.ParameterType pt = tmp_param.Type;
                    arr_mems[mem_count].arr_parameters[param_idx].param_type = (int)pt;
                    arr_mems[mem_count].arr_parameters[param_idx].description = tmp_param.Description;

                    // Types other than Int, Integer, Double and Boolean, including the list types,
                    // store Value as their current integer.
                    if (pt == SDLib.ParameterType.Int || pt == SDLib.ParameterType.Integer)
                        arr_mems[mem_count].arr_parameters[param_idx].param_value = tmp_param.Value;

                    else if (pt == SDLib.ParameterType.Double)
                        arr_mems[mem_count].arr_parameters[param_idx].param_dblvalue = tmp_param.DoubleValue;

                    else if (pt == SDLib.ParameterType.Boolean)
                        arr_mems[mem_count].arr_parameters[param_idx].param_boolvalue = tmp_param.BooleanValue;
                    else
                        arr_mems[mem_count].arr_parameters[param_idx].param_value = tmp_param.Value;

                    // Memory parameters get 255 option slots with no bound check, while the system
                    // loop below uses 1024 and stops at 1024 entries. Unused slots stay null.
                    string[] tmp_opt_arr = new string[255];

                    // 中文 index:idx
                    if (pt == SDLib.ParameterType.List)
                    {
                        SDLib.IIndexedList tmp_list = tmp_param.ListValues;
                        int tmp_list_k = 0;
                        foreach (var item in tmp_list)
                        {
                            tmp_opt_arr[tmp_list_k++] = Convert.ToString(item);
                        }
                    }
                    // index:name中文
                    if (pt == SDLib.ParameterType.TextList)
                    {
                        SDLib.IIndexedTextList tmp_list = tmp_param.TextListValues;
                        int tmp_list_k = 0;
                        foreach (var item in tmp_list)
                        {
                            tmp_opt_arr[tmp_list_k++] = Convert.ToString(item);

                        }
                    }

                    arr_mems[mem_count].arr_parameters[param_idx].arr_options = tmp_opt_arr;

                    param_idx++;
                }
            }
            // save the sys param
            {
                // Same copy for the system parameters, stored in sysmem.
                SDLib.IParameterList mem_parameters = my_pm.get_ParameterList(-2);
                // 逐个參数解析
                IEnumerator enume = mem_parameters.GetEnumerator();
                int param_idx = 0;

                while (enume.MoveNext())
                {
                    SDLib.IParameter tmp_param = enume.Current as SDLib.IParameter;
                    sysmem.arr_parameters[param_idx] = new HAParameter();
                    sysmem.arr_parameters[param_idx].name = tmp_param.Id;
                    sysmem.arr_parameters[param_idx].title = tmp_param.Name;
                    sysmem.arr_parameters[param_idx].unit = tmp_param.Units;

                    SDLib.ParameterType pt = tmp_param.Type;
                    sysmem.arr_parameters[param_idx].param_type = (int)pt;
                    sysmem.arr_parameters[param_idx].description = tmp_param.Description;

                    if (pt == SDLib.ParameterType.Int || pt == SDLib.ParameterType.Integer)
                        sysmem.arr_parameters[param_idx].param_value = tmp_param.Value;


                    else if (pt == SDLib.ParameterType.Double)
                        sysmem.arr_parameters[param_idx].param_dblvalue = tmp_param.DoubleValue;

                    else if (pt == SDLib.ParameterType.Boolean)
                        sysmem.arr_parameters[param_idx].param_boolvalue = tmp_param.BooleanValue;
                    else
                        sysmem.arr_parameters[param_idx].param_value = tmp_param.Value;


                    string[] tmp_opt_arr = new string[1024];

                    // 中文 index:idx
                    if (pt == SDLib.ParameterType.List)
                    {
                        SDLib.IIndexedList tmp_list = tmp_param.ListValues;
                        int tmp_list_k = 0;
                        foreach (var item in tmp_list)
                        {
                            tmp_opt_arr[tmp_list_k++] = Convert.ToString(item);
                            if (tmp_list_k > 1023)
                            {
                                break;
                            }
                        }
                    }
                    // index:name中文
                    if (pt == SDLib.ParameterType.TextList)
                    {
                        SDLib.IIndexedTextList tmp_list = tmp_param.TextListValues;
                        int tmp_list_k = 0;
                        foreach (var item in tmp_list)
                        {
                            tmp_opt_arr[tmp_list_k++] = Convert.ToString(item);
                            if (tmp_list_k > 1023)
                            {
                                break;
                            }
                        }
                    }

                    sysmem.arr_parameters[param_idx].arr_options = tmp_opt_arr;

                    param_idx++;
                }
            }



        }

        /// <summary>
        /// This writes cached integer, list and text-list values back through save_prameter_ha.
        /// Double and boolean parameters are skipped.
        /// </summary>
        public void restoreparam_from_cache(int mem_idx)
        {
            // Index -2 restores the system cache; any other index restores arr_mems[mem_idx]. Each
            // value goes through save_prameter_ha, so out-of-range values are refused, unchanged
            // ones are skipped, and a change that makes the response graph fail is reverted.
            // Double and boolean values live outside param_value, which is the only value this
            // path sends.
            if (mem_idx == -2)
            {
                for (int i = 0; i < 1024; i++)
                {
                    if (sysmem.arr_parameters[i] == null)
                        continue;
                    String param_name = sysmem.arr_parameters[i].name;
                    int param_value = sysmem.arr_parameters[i].param_value;
                    int param_type = sysmem.arr_parameters[i].param_type;
                    SDLib.ParameterType pt = (SDLib.ParameterType)param_type;

                    if (pt == SDLib.ParameterType.Int || pt == SDLib.ParameterType.Integer)
                        this.save_prameter_ha(mem_idx, param_name, param_value);
                    else if (pt == SDLib.ParameterType.Double || pt == SDLib.ParameterType.Boolean)
                        continue;
                    else
                        this.save_prameter_ha(mem_idx, param_name, param_value);
                }
            }
            else
            {
                for (int i = 0; i < 1024; i++)
                {
                    if (arr_mems[mem_idx].arr_parameters[i] == null)
                        continue;

                    String param_name = arr_mems[mem_idx].arr_parameters[i].name;
                    int param_value = arr_mems[mem_idx].arr_parameters[i].param_value;
                    int param_type = arr_mems[mem_idx].arr_parameters[i].param_type;

                    SDLib.ParameterType pt = (SDLib.ParameterType)param_type;

                    // text list 文本
                    // list 下拉菜单值
                    // int  列表形式  当前值一定是个整数
                    // double
                    // boolean
                    // 没用到

                    if (pt == SDLib.ParameterType.Int || pt == SDLib.ParameterType.Integer)
                        this.save_prameter_ha(mem_idx, param_name, param_value);
                    else if (pt == SDLib.ParameterType.Double || pt == SDLib.ParameterType.Boolean)
                        continue;
                    else
                        this.save_prameter_ha(mem_idx, param_name, param_value);



                }
            }




        }


        /// <summary>
        /// Returns an empty string for any input.
        /// </summary>
        public string jh_json_readone_audioparams(int mem_idx, string info)
        {
            
            
            return "";
        }
        /// <summary>
        /// Index -2 searches the system parameters. Every other index searches by name with
        /// FindParameter, and the index itself is not passed on.
        /// </summary>
        public SDLib.IParameter get_parameter_ha(int mem_idx, string name)
        {
            if (mem_idx == -2)
                return my_pm.FindSysparameter(name);
            else
            {
                return my_pm.FindParameter(name);
            }
        }

        /// <summary>
        /// Sets one parameter on the loaded product after checking that it exists and that the
        /// value lies within Min..Max. Returns -1 for an unknown name, an out-of-range value, or a
        /// value that makes the response graph fail (the old value is put back). Returns 0 when the
        /// value is already set and 1 on success. It does not call the write methods; jh_writeone
        /// or jh_burnone sends the change to the device.
        /// </summary>
        public int save_prameter_ha(int mem_idx, string name, int value)
        {
            // 应该print old 和new value
            SDLib.IParameter tmp_param = this.get_parameter_ha(mem_idx, name);
            if (tmp_param == null)
            {
                MainWindow.pTopWindow.update_statusbar(2, "没有这个参数:" + name);
                return -1;
            }
            else if (tmp_param.Max < value || tmp_param.Min > value)
            {
                MainWindow.pTopWindow.update_statusbar(2, "参数超出范围:" + name + " " + value.ToString());
                return -1;
            }
            else
            {
                //输入的参数合法
                int old_value = tmp_param.Value;
                if (old_value == value)
                {
                    // 没有变化
                    MainWindow.pTopWindow.update_statusbar(2, "");
                    return 0;
                }
                else
                {
                    MainWindow.pTopWindow.update_statusbar(2, "修改参数:" + name);
                    tmp_param.Value = value;

                    // check_frgraph queries the graph at four levels; an exception there is the
                    // only sign that the new value is unusable.
                    int check_ok = this.check_frgraph(mem_idx);
                    if (check_ok < 0)
                    {
                        MainWindow.pTopWindow.update_statusbar(2, "修改参数不正确，恢复参数:" + name + "==>" + old_value.ToString());
                        tmp_param.Value = old_value;

                        return -1;
                    }

                    return 1;

                }



            }
        }

        /// <summary>
        /// Writes the memory's parameters to RAM in a background task stored in last_task. Unlike
        /// the read, it does not check m_LastOp, only that the manager reports it is connected.
        /// </summary>
        public void jh_writeone(int mem_idx)
        {
            if (my_pm.IsConnected)
            {

                last_task = Task.Factory.StartNew(async () =>
                {
                    await my_pm.WriteParametersAsync(this.Ear, mem_idx, SoundDesigner.Samples.ProductManager.ReadWriteMode.RAM, null);
                }).Unwrap();
            }
        }
        /// <summary>
        /// Same as jh_writeone, but writes to non-volatile memory.
        /// </summary>
        public void jh_burnone(int mem_idx)
        {
            if (my_pm.IsConnected)
            {

                last_task = Task.Factory.StartNew(async () =>
                {
                    await my_pm.WriteParametersAsync(this.Ear, mem_idx, SoundDesigner.Samples.ProductManager.ReadWriteMode.NVM, null);
                }).Unwrap();
            }
        }
        /// <summary>
        /// Starts one non-volatile write per memory back to back without waiting between them, so
        /// last_task ends up holding only the final write.
        /// </summary>
        public void jh_burnall()
        {
            int mem_num = this.total_audiomemories;
            for (int i = 0; i < mem_num; i++)
            {
                jh_burnone(i);
            }
        }

        /// <summary>
        /// Starts one read per memory without waiting between them, so last_task ends up holding
        /// only the final read. Each read refreshes the whole cache when it finishes.
        /// </summary>
        public void jh_readall()
        {
            int mem_num = this.total_audiomemories;
            for (int i = 0; i < mem_num; i++)
            {
                jh_readone(i);
            }
        }

        /// <summary>
        /// Changes which memory the product treats as current. The status bar is cleared even when
        /// the device is not connected.
        /// </summary>
        public void jh_switchactive(int mem_idx)
        {
            if (m_LastOp != OP_STATE.OP_INIT)
                return;

            MainWindow.pTopWindow.update_statusbar(2, "");
            if (my_pm.IsConnected)
            {
                SDLib.IProduct p = my_pm.getProduct();
                p.CurrentMemory = mem_idx;
            }



        }

        /// <summary>
        /// Plays a tone in a fire-and-forget task that is not stored in last_task: the device
        /// enters modeling mode, the tone runs for the given seconds, then stops. freq and
        /// amplitude are truncated to int. playphysicalear is fixed at 0, so the tone branch always
        /// runs. Modeling mode stays on afterwards until exitModeling. This method does not call
        /// init_manufacturing itself, while initModeling, jh_readscratch and jh_burnscratch do.
        /// </summary>
        public void jh_playtone(double freq, double amplitude, int seconds)
        {
            if (m_LastOp != OP_STATE.OP_INIT)
                return;
            if (!my_pm.IsConnected)
            {
                MessageBox.Show("设备没有连接，无法播放");
                return;
            }
            int playphysicalear = 0;
            if (playphysicalear == 0)
            {
                Task task = Task.Factory.StartNew(async () =>
                {
                    try
                    {

                        // 开左耳声音
                        SDLib.IManufacturing _manufacturing = my_pm.getManufacturing();
                        _manufacturing.PrepareDeviceForModeling(true);
                        _manufacturing.GenerateTone((int)freq, (int)amplitude);

                        // The wait is asynchronous, so no thread is held for the length of the
                        // tone.
                        await Task.Delay(seconds * 1000);
                        _manufacturing.StopTone();

                    }
                    catch (Exception ex)
                    {
                        // Errors inside the task only reach the console.
                        Console.WriteLine("L110:" + ex.Message);
                    }
                });
            }


        }
        /// <summary>
        /// Sets up the manufacturing interface for this ear, under the same OP_INIT and connection
        /// checks as jh_playtone. A failure is shown to the user.
        /// </summary>
        public void initModeling()
        {
            if (m_LastOp != OP_STATE.OP_INIT)
                return;
            if (!my_pm.IsConnected)
            {
                MessageBox.Show("设备没有连接，无法播放");
                return;
            }
            try
            {
                my_pm.init_manufacturing(this.Ear);


            }
            catch (Exception ex)
            {
                Console.WriteLine("L110:" + ex.Message);
                MessageBox.Show("设备初始化失败，无法播放");
            }

        }
        /// <summary>
        /// Turns modeling mode off again. It makes no state check and only logs errors.
        /// </summary>
        public void exitModeling()
        {
            try
            {
                // 关左耳声音
                SDLib.IManufacturing _manufacturing = my_pm.getManufacturing();
                _manufacturing.PrepareDeviceForModeling(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("L110:" + ex.Message);
            }
        }

        /// <summary>
        /// Samples the frequency response at 64 points, 125 Hz apart from 125 to 8000 Hz, for
        /// inputs of 50, 65, 80 and 90 dB. Each curve is stored as a '|'-joined string in
        /// arr_frgraphs, and the 65 dB curve and its frequencies are also traced. Always returns 1.
        /// </summary>
        public int load_frgraph(int mem_idx)
        {
            SDLib.GraphId gid = SDLib.GraphId.Fr;

            // Specify the frequencies at which we want to find the data for in a range from 125 to 8000 at 125 hz intervals
            double[] frequencies = new double[64];

            double[] resultGain = null;
            for (int i = 1; i <= 64; ++i)
                frequencies[i - 1] = 125 * i;

            // The order of these levels is the order of the entries in arr_frgraphs.
            int[] arr_levels = new int[4] { 50, 65, 80, 90 };
            for (int k = 0; k < 4; k++)
            {
                resultGain = my_pm.GetGraphData(gid, frequencies, 64, arr_levels[k]);
                string out_freqs = string.Join("|", resultGain);
                arr_frgraphs[k] = out_freqs;
                if (k == 1)
                {
                    Trace.WriteLine("65 freqs:" + string.Join("|", frequencies));
                    Trace.WriteLine("65:" + out_freqs);
                }
            }

            return 1;
        }

        /// <summary>
        /// Returns the live table, not a copy.
        /// </summary>
        public int[] get_freq_list()
        {
            return this.g_FreqList;
        }

        /// <summary>
        /// Returns 1 and leaves arr_iographs as it is.
        /// </summary>
        public int load_iograph(int mem_idx)
        {


            return 1;
        }

        /// <summary>
        /// Same sampling as load_frgraph, but on the noise graph; each curve is traced and stored
        /// in arr_noisegraphs.
        /// </summary>
        public int load_noisegraph(int mem_idx)
        {
            SDLib.GraphId gid = SDLib.GraphId.Noise;

            // Specify the frequencies at which we want to find the data for in a range from 125 to 8000 at 125 hz intervals
            double[] frequencies = new double[64];

            double[] resultGain = null;
            for (int i = 1; i <= 64; ++i)
                frequencies[i - 1] = 125 * i;

            int[] arr_levels = new int[4] { 50, 65, 80, 90 };

            for (int k = 0; k < 4; k++)
            {
                resultGain = my_pm.GetGraphData(gid, frequencies, 64, arr_levels[k]);
                string out_freqs = string.Join("|", resultGain);
                arr_noisegraphs[k] = out_freqs;
                Trace.WriteLine(out_freqs);
            }

            return 1;
        }


        /// <summary>
        /// Validity probe used after parameter changes. It asks for the response at all four levels
        /// and discards the data, returning -1 on the first exception and 1 if every query
        /// succeeds.
        /// </summary>
        public int check_frgraph(int mem_idx)
        {
            SDLib.GraphId gid = SDLib.GraphId.Fr;

            // Specify the frequencies at which we want to find the data for in a range from 125 to 8000 at 125 hz intervals
            double[] frequencies = new double[64];

            double[] resultGain = null;
            for (int i = 1; i <= 64; ++i)
                frequencies[i - 1] = 125 * i;

            int[] arr_levels = new int[4] { 50, 65, 80, 90 };

            for (int k = 0; k < 4; k++)
            {
                try
                {
                    resultGain = my_pm.GetGraphData(gid, frequencies, 64, arr_levels[k]);

                }
                catch (Exception)
                {
                    return -1;
                }
            }
            return 1;

        }

        /// <summary>
        /// Computes Fig6 targets from the air-conduction values and keeps them in the three target
        /// fields. It renders each as 13 numbers with two decimals joined by '|', stored in
        /// arr_target in low, mid, high order. Always returns 0.
        /// </summary>
        public int calc_target_array_fig6()
        {
            Fig6 prescription = new Fig6();

           
            prescription.calc_target_array(this.arr_ag_acs);

            this.high_target = prescription.high_target;
            this.mid_target = prescription.mid_target;
            this.low_target = prescription.low_target;


            // quick and dirty target gain parse
            // low,mid, high string
            string low_str = "", mid_str = "", high_str = "";

            // Each loop starts the string with the first value, so there is no leading separator;
            // 10.5 and 12 give "10.50|12.00".
            for (int idx = 0; idx < 13; idx++)
            {
                double low_tg = this.low_target[idx];

                string low_tg_s = low_tg.ToString("N2");

                if (low_str == "")
                    low_str = low_tg_s;
                else
                    low_str = low_str + "|" + low_tg_s;
            }

            for (int idx = 0; idx < 13; idx++)
            {
                double mid_tg = this.mid_target[idx];

                string mid_tg_s = mid_tg.ToString("N2");

                if (mid_str == "")
                    mid_str = mid_tg_s;
                else
                    mid_str = mid_str + "|" + mid_tg_s;
            }

            for (int idx = 0; idx < 13; idx++)
            {
                double high_tg = this.high_target[idx];

                string high_tg_s = high_tg.ToString("N2");

                if (high_str == "")
                    high_str = high_tg_s;
                else
                    high_str = high_str + "|" + high_tg_s;
            }

            arr_target[0] = low_str;
            arr_target[1] = mid_str;
            arr_target[2] = high_str;

            return 0;
        }
        /// <summary>
        /// Runs the Fig6 fit on the current memory in three stages. First the wideband target gain
        /// is bisected so that the 2000 Hz output at 65 dB input reaches mid_target[8] plus 65.
        /// Next, each channel's low- and high-level gains are bisected together toward the
        /// interpolated mid target at the channel's centre, in three full passes over all channels.
        /// Finally, high-level gains are lowered for 80 dB input and low-level gains for 50 dB
        /// until the output drops below target.
        /// </summary>
        public void autofit_fig6()
        {
            /*
            1. calc target array
            2. load memory
            3. active memory
            4. easywide gain
            5. easyframe gain
            6. wdrc gain check until success
                6.1 basic setting
                6.2 find the matrix position with the maximal
             * */

            // === easy wide parameter ===//
            int inputlevel = 65;

            Fig6 prescription = new Fig6();


            prescription.calc_target_array(this.arr_ag_acs);

            this.high_target = prescription.high_target;
            this.mid_target = prescription.mid_target;
            this.low_target = prescription.low_target;

            double[] arr_target_db = this.mid_target;


            // Index 8 is the 2000 Hz entry of the 13 audiogram frequencies, matching the frequency
            // argument.
            this.jh_auto_widebandgain("X_LIM_TargetGain_dB", 2000, arr_target_db[8], inputlevel);

            //畸retry wdrc param
            for (int rep = 0; rep < 3; rep++)
            {
                inputlevel = 65;
                // param name 0---15  ; total 16 channels
                for (int ch = 1; ch <= this.total_channels; ch++)
                {
                    int centre_freq = 0;
                    double centre_ag = -1;
                    // ch counts from 1 for nearest_freq's crossover lookup, while WDRC parameter
                    // names count from 0, hence ch - 1.
                    this.nearest_freq(inputlevel, ch, out centre_freq, out centre_ag);
                    this.jh_auto_wdrc_v4(centre_freq, centre_ag, ch - 1);
                }
            }
            // 
            inputlevel = 80;
            for (int ch = 1; ch <= this.total_channels; ch++)
            {
                int centre_freq = 0;
                double centre_ag = -1;
                this.nearest_freq(inputlevel, ch, out centre_freq, out centre_ag);
                this.jh_auto_wdrc_hlgain_v4(centre_freq, centre_ag, ch - 1);
            }

            // 
            inputlevel = 50;
            for (int ch = 1; ch <= this.total_channels; ch++)
            {
                int centre_freq = 0;
                double centre_ag = -1;
                this.nearest_freq(inputlevel, ch, out centre_freq, out centre_ag);
                this.jh_auto_wdrc_llgain_v4(centre_freq, centre_ag, ch - 1);
            }
        }

        /// <summary>
        /// Bisects X_LIM_TargetGain_dB, always under that name; param_name only appears in the
        /// status text. The search runs until the output at freq reaches target_val plus
        /// inputlevel. mem_idx 0 only selects the non-system lookup.
        /// </summary>
        private void jh_auto_widebandgain(string param_name, double freq, double target_val, int inputlevel)
        {
            // 保持原来的LIM target gain不因修改导致 全局响度变化 导致音量过大

            int mem_idx = 0;

            SDLib.IParameter tmp_param = get_parameter_ha(mem_idx, "X_LIM_TargetGain_dB");
            if (tmp_param == null)
            {
                MainWindow.pTopWindow.update_statusbar(2, "没有这个参数:" + param_name);
                return;
            }


            jh_bi_autofit_eq(tmp_param, target_val + inputlevel, freq);

            // The final value is always five raw steps below the one the bisection chose.
            tmp_param.Value = tmp_param.Value - 5;

        }
        /// <summary>
        /// This picks the last EQ band whose crossover is at or below freq and bisects its gain. It
        /// relies on arr_eqfreqs ascending.
        /// </summary>
        private void jh_autofit_eq(string param_name, double freq, double target_val, int inputlevel)
        {
            // Example: with crossovers 250, 500 and 750 in slots 0..2 and freq 600, idx ends at 1
            // and X_EQ_ChannelGain_dB[1] is fitted. If the first crossover is above freq, nothing
            // changes.
            int idx = -1;
            for (int i = 0; i < 48; i++)
            {

                int crossover_freq = this.arr_eqfreqs[i];

                if (crossover_freq <= freq)
                {
                    idx = i;
                }
                else
                {
                    break;
                }
            }
            if (idx == -1)
                return;
            Trace.WriteLine(this.arr_eqfreqs[idx]);
            int mem_idx = Lanvotia.MyConfig.current_memidx;

            param_name = "X_EQ_ChannelGain_dB[" + idx.ToString() + "]";
            SDLib.IParameter tmp_param = get_parameter_ha(mem_idx, param_name);
            if (tmp_param == null)
            {
                MainWindow.pTopWindow.update_statusbar(2, "没有这个参数:" + param_name);
                return;
            }

            jh_bi_autofit_eq(tmp_param, target_val + inputlevel, freq);

        }

        /// <summary>
        /// Bisects the parameter's raw value between Min and Max so that the graph output at freq
        /// meets target_val. tmp_data caches target minus output for each tried value: positive
        /// means the output is still short, and 100 marks a value not yet tried. The search assumes
        /// the output rises with the value. The result is written to the parameter, and the method
        /// always returns 0.
        /// </summary>
        private int jh_bi_autofit_eq(SDLib.IParameter tmp_param, double target_val, double freq)
        {
            //only YCALE
            int no_data = 100;
            // This is passed as the level argument of calc_graph_output, so every
            // probe reads the response at a 65 dB input.
            int probe_level = 65;
            //tmp_param
            int min = tmp_param.Min;
            int max = tmp_param.Max;

            double[] tmp_data = new double[255];

            // Indexing by raw value needs Min to be at least 0 and Max below 255.
            for (int i = min; i <= max; i++)
                tmp_data[i] = no_data;

            int low = min, high = max;
            int mid = 0;

            while (true)
            {
                if (tmp_data[low] == no_data)
                {
                    tmp_param.Value = low;
                    double output_val = calc_graph_output(Lanvotia.MyConfig.current_memidx, probe_level, freq);

                    tmp_data[low] = target_val - output_val;
                }
                if (tmp_data[high] == no_data)
                {
                    tmp_param.Value = high;
                    double output_val = calc_graph_output(Lanvotia.MyConfig.current_memidx, probe_level, freq);
                    tmp_data[high] = target_val - output_val;
                }
                // Both ends short of target: the end with the smaller shortfall is kept, so 3 dB
                // short at low and 1 dB short at high picks high.
                if (tmp_data[low] > 0 && tmp_data[high] > 0)
                {
                    mid = tmp_data[low] > tmp_data[high] ? high : low;
                    break;
                }
                else if (tmp_data[low] < 0 && tmp_data[high] < 0)
                {
                    // Both ends over target: the end closer to zero wins, so -4 at low and -1 at
                    // high picks high.
                    mid = tmp_data[low] > tmp_data[high] ? low : high;
                    break;
                }
                else if (high - low == 1)
                {
                    // Adjacent values on either side of the target: the lower one is kept if it is
                    // not over target, otherwise the higher one.
                    mid = tmp_data[low] >= 0 ? low : high;
                    break;
                }

                // If low is short and mid is over, the target lies below mid and mid becomes high;
                // otherwise the search moves up.
                mid = (low + high) / 2;
                if (tmp_data[mid] == no_data)
                {
                    tmp_param.Value = mid;
                    double output_val = calc_graph_output(Lanvotia.MyConfig.current_memidx, probe_level, freq);
                    tmp_data[mid] = target_val - output_val;
                }

                if (tmp_data[low] > 0 && tmp_data[mid] < 0)
                { high = mid; }
                else
                { low = mid; }

            }

            tmp_param.Value = mid;

            Trace.WriteLine(tmp_param.Name + "=>" + mid.ToString() + ",delta is:" + tmp_data[mid].ToString());
            MainWindow.pTopWindow.update_statusbar(2, tmp_param.Name + "=>" + mid.ToString());
            return 0;
        }


        /// <summary>
        /// Same bisection as jh_bi_autofit_eq, but each probe sets the channel's low-level and
        /// high-level gain to the same raw value, within the low-level gain's Min..Max. Equal gains
        /// give k = 1 in the ratio formula the other WDRC methods use.
        /// </summary>
        private int jh_bi_autofit_hl_ll_gain(SDLib.IParameter param_llgain, SDLib.IParameter param_hlgain, double target_val, double freq)
        {
            //only YCALE
            int no_data = 100;
            int probe_level = 65;
            //tmp_param
            int min = param_llgain.Min;
            int max = param_llgain.Max;

            double[] tmp_data = new double[255];

            for (int i = min; i <= max; i++)
                tmp_data[i] = no_data;

            int low = min, high = max;
            int mid = 0;

            while (true)
            {
                if (tmp_data[low] == no_data)
                {
                    param_llgain.Value = low;
                    param_hlgain.Value = low;
                    double output_val = calc_graph_output(Lanvotia.MyConfig.current_memidx, probe_level, freq);

                    tmp_data[low] = target_val - output_val;
                }

                if (tmp_data[high] == no_data)
                {
                    param_llgain.Value = high;
                    param_hlgain.Value = high;
                    double output_val = calc_graph_output(Lanvotia.MyConfig.current_memidx, probe_level, freq);
                    tmp_data[high] = target_val - output_val;
                }
                if (tmp_data[low] > 0 && tmp_data[high] > 0)
                {
                    mid = tmp_data[low] > tmp_data[high] ? high : low;
                    break;
                }
                else if (tmp_data[low] < 0 && tmp_data[high] < 0)
                {
                    mid = tmp_data[low] > tmp_data[high] ? low : high;
                    break;

                }
                else if (high - low == 1)
                {
                    mid = tmp_data[low] >= 0 ? low : high;
                    break;
                }

                mid = (low + high) / 2;
                if (tmp_data[mid] == no_data)
                {
                    param_llgain.Value = mid;
                    param_hlgain.Value = mid;
                    double output_val = calc_graph_output(Lanvotia.MyConfig.current_memidx, probe_level, freq);
                    tmp_data[mid] = target_val - output_val;
                }

                if (tmp_data[low] > 0 && tmp_data[mid] < 0)
                { high = mid; }
                else
                { low = mid; }

            }

            // Both gains end on the same value.
            param_llgain.Value = mid;
            param_hlgain.Value = mid;

            Trace.WriteLine(param_llgain.Name + "=>" + mid.ToString() + ",delta is:" + tmp_data[mid].ToString());
            MainWindow.pTopWindow.update_statusbar(2, param_llgain.Name + "=>" + mid.ToString());
            return 0;
        }



        /// <summary>
        /// Exhaustive search. It picks the WDRC channel from arr_wdrcfreqs: the last non-zero
        /// crossover at or below freq, which replaces ch_num. It then tries high-level gains upward
        /// and, for each, low-level gains downward from Max. A pair is skipped if the low-level
        /// gain is below the high-level one, the output span collapses, k reaches 4, or
        /// check_frgraph fails. The pair with the least calc_freq_loss for target_idx is written
        /// back.
        /// </summary>
        private void jh_auto_wdrc_v3(double freq, int ch_num, int target_idx)
        {
            int idx = -1;
            // 等于0 代表空白
            for (int i = 0; i < 16; i++)
            {

                int crossover_freq = this.arr_wdrcfreqs[i];
                if (crossover_freq == 0)
                    continue;
                if (crossover_freq <= freq)
                {
                    idx = i;
                }
                else
                {
                    break;
                }
            }

            if (idx == -1)
                return;

            ch_num = idx;
            long lgain_val, hgain_val, lthres_val, hthres_val;
            lgain_val = hgain_val = lthres_val = hthres_val = 0;
            int start_lgain, end_lgain, start_hgain, end_hgain, start_lthre, end_lthre, start_hthre, end_hthre;
            start_lgain = start_hgain = start_lthre = start_hthre = 0;
            end_lgain = end_hgain = end_lthre = end_hthre = 0;
            int exit_flag = 0;

            string param_name_lg = "X_WDRC_LowLevelGain[" + ch_num.ToString() + "]";
            string param_name_hg = "X_WDRC_HighLevelGain[" + ch_num.ToString() + "]";
            string param_name_ht = "X_WDRC_HighLevelThreshold[" + ch_num.ToString() + "]";
            string param_name_lt = "X_WDRC_LowLevelThreshold[" + ch_num.ToString() + "]";
            SDLib.IParameter param_hg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_hg);
            SDLib.IParameter param_lg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lg);
            SDLib.IParameter param_ht = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_ht);
            SDLib.IParameter param_lt = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lt);

            if (param_hg == null || param_lg == null || param_ht == null || param_lt == null)
            {
                return;
            }

            double hgain_val_db, lgain_val_db, hthre_val_db, lthre_val_db;
            hgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_hg));
            lgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lg));
            hthre_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_ht));
            lthre_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lt));


            start_hgain = param_hg.Min;
            end_hgain = param_hg.Max;
            start_lgain = param_lg.Min;
            end_lgain = param_lg.Max;


            double optimal_loss = 10000000;

            long best_lgain = 0, best_hgain = 0;

            double actual_dis;
            actual_dis = hthre_val_db - lthre_val_db;
            for (int high_gain = start_hgain; high_gain <= end_hgain; high_gain++)
            {
                param_hg.Value = high_gain;
                hgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_hg));

                for (int low_gain = end_lgain; low_gain >= start_lgain; low_gain--)
                {
                    if (low_gain < high_gain)//higher gain mean more low,save more time
                    {
                        break;
                    }
                    param_lg.Value = low_gain;
                    lgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lg));

                    //save mamory
                    if (lgain_val_db < hgain_val_db)
                        continue;
                    // Output at the high threshold minus output at the low one is (ht + hg) - (lt
                    // + lg), which equals actual_dis + hgain - lgain. A span at or near zero would
                    // make k infinite or negative.
                    if (actual_dis + hgain_val_db - lgain_val_db < 0.001d)
                    {
                        continue;
                    }

                    // k is the input span over the output span between the thresholds. Example:
                    // thresholds 45 and 75 dB with low gain 30 and high gain 15 give 30 / (30 -
                    // 15) = 2, which is kept. With high gain 5 the output span is 5 and k = 6,
                    // which is rejected.
                    double k = actual_dis / (actual_dis + hgain_val_db - lgain_val_db);
                    if (k >= 4)
                    {
                        continue;
                    }


                    int check_ok = this.check_frgraph(mem_idx: Lanvotia.MyConfig.current_memidx);
                    if (check_ok < 0)
                        continue;
                    //计算差值，差值最小取值
                    double tmp_loss;

                    tmp_loss = calc_freq_loss(freq, target_idx);
                    // The inner loop stops at the first low-level gain that does not beat the best
                    // loss so far, so only the first improving run for each high gain is searched.
                    if (tmp_loss < optimal_loss)
                    {
                        optimal_loss = tmp_loss;
                        best_lgain = low_gain;
                        best_hgain = high_gain;
                    }
                    else
                    {

                        break;

                    }
                }
            }

            // assign the minimal threshold
            param_hg.Value = (int)best_hgain;
            param_lg.Value = (int)best_lgain;

        }
        
        
        /// <summary>
        /// Sums weighted gaps between target plus input and graph output at freq for inputs of 50,
        /// 65 and 80 dB, using low_target, mid_target and high_target at freq_idx. At 50 dB both
        /// directions weigh 1; at 65 and 80 dB an output above target weighs 2. Example: at 65 dB
        /// with target 20 and output 88, the gap is 85 - 88 = -3 and adds 6.
        /// </summary>
        private double calc_freq_loss(double tmp_freq, int freq_idx)
        {
            double loss = 0;
            int inputlevel;

            double dbout = 0;

            int mem_idx;
            int delta = 1;

            inputlevel = 50;
            mem_idx = Lanvotia.MyConfig.current_memidx;
            dbout = calc_graph_output(mem_idx, inputlevel, tmp_freq);
            // 如果 > 0  超出target 表示要少一点， delta=1
            // < 0:未满足target 要多一点，delta=2
            double delta_ll = low_target[freq_idx] + inputlevel - dbout;
            delta = (delta_ll > 0) ? 1 : 1;
            loss += (delta * Math.Abs(delta_ll));


            // 65dB
            inputlevel = 65;
            dbout = calc_graph_output(mem_idx, inputlevel, tmp_freq);
            delta_ll = mid_target[freq_idx] + inputlevel - dbout;

            delta = (delta_ll > 0) ? 1 : 2;
            loss += (delta * Math.Abs(delta_ll));

            // 80dB

            inputlevel = 80;
            dbout = calc_graph_output(mem_idx, inputlevel, tmp_freq);
            delta_ll = high_target[freq_idx] + inputlevel - dbout;
            delta = (delta_ll > 0) ? 1 : 2;
            loss += (delta * Math.Abs(delta_ll));

            return loss;



        }

        /// <summary>
        /// Single-level version: only the 65 dB gap to ag_val counts, with overshoot counted
        /// double. ag_val 20 with output 83 gives a loss of 2.
        /// </summary>
        private double calc_freq_loss_v4(double tmp_freq, double ag_val)
        {
            double loss = 0;
            int inputlevel;

            double dbout = 0;

            int delta = 1;

            // now calc only one @ag_val

            double delta_ll = 0;


            // 65dB
            inputlevel = 65;
            dbout = calc_graph_output(mem_idx: Lanvotia.MyConfig.current_memidx, level: inputlevel, freq: tmp_freq);
            delta_ll = ag_val + inputlevel - dbout;

            delta = (delta_ll > 0) ? 1 : 2;
            loss += (delta * Math.Abs(delta_ll));

            return loss;



        }

        /// <summary>
        /// Maps a frequency to a 1-based WDRC channel: the first channel whose upper crossover is
        /// at or above freq. Crossover parameters 1..total_channels-1 give the upper edges of the
        /// first channels, the last channel ends at 16000 Hz, and a missing parameter counts as 0.
        /// Edges 500, 1000 and 1500 with freq 1200 give channel 3. Anything above 16000 falls back
        /// to 1.
        /// </summary>
        private int freq2ch(int freq)
        {
            double[] arr_freqs = new double[total_channels];
            for (int i = 0; i < total_channels - 1; i++)
            {
                arr_freqs[i] = 0;
                string param_name = "X_WDRC_CrossoverFrequency[" + (i + 1).ToString() + "]";

                SDLib.IParameter tmp_param = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name);
                if (tmp_param == null)
                {

                    continue;
                }

                double freq_value = Convert.ToDouble(MyConfig.get_paramlabel(tmp_param));
                arr_freqs[i] = freq_value;
            }
            arr_freqs[total_channels - 1] = 16000;


            for (int i = 0; i < total_channels; i++)
            {
                if (arr_freqs[i] >= freq)
                    return i + 1;
            }

            return 1;



        }

        /// <summary>
        /// Takes the centre of channel ch (1-based) as the truncated midpoint of its crossover
        /// edges; channel 1 starts at 0 Hz and the last channel ends at 16000 Hz. It then
        /// interpolates the target for the input level linearly between the two audiogram
        /// frequencies around that centre. Edges 1000 and 1500 give 1250 Hz, halfway between 1000
        /// and 1500, so ag_val is the mean of targets 6 and 7. A centre below 125 Hz or at or above
        /// 8000 Hz leaves ag_val at -1. The return value equals freq.
        /// </summary>
        private int nearest_freq(int inputlevel, int ch, out int freq, out double ag_val)
        {
            double[] arr_freqs = new double[total_channels];

            double[] arr_target = this.mid_target;
            // Input levels other than 50, 65 and 80 use the mid target.
            if (inputlevel == 50)
                arr_target = this.low_target;
            if (inputlevel == 65)
                arr_target = this.mid_target;
            if (inputlevel == 80)
                arr_target = this.high_target;
            for (int i = 0; i < total_channels - 1; i++)
            {
                arr_freqs[i] = 0;
                string param_name = "X_WDRC_CrossoverFrequency[" + (i + 1).ToString() + "]";

                SDLib.IParameter tmp_param = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name);
                if (tmp_param == null)
                {

                    continue;
                }

                double freq_value = Convert.ToDouble(MyConfig.get_paramlabel(tmp_param));
                arr_freqs[i] = freq_value;
            }

            arr_freqs[total_channels - 1] = 16000;

            double min_freq, max_freq;

            min_freq = 0; max_freq = 0;
            // ch must be at least 1; channel 1 uses arr_freqs[0] as its upper edge.
            if (ch <= 1)
            {

                min_freq = 0;
                max_freq = arr_freqs[ch - 1];
            }
            else
            {

                min_freq = arr_freqs[ch - 2];
                max_freq = arr_freqs[ch - 1];
            }

            //min_freq对应index对应ag_val的 左侧，max_freq对应ag_val 的右侧
            freq = (int)((min_freq + max_freq) / 2.0);
            int r_idx = -1;

            int[] arr_base_freq = new int[13] { 125, 187, 250, 375, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000, 8000 };
            // Only 12 intervals are tested, so a centre of exactly 8000 Hz matches none.
            for (int i = 0; i < 12; i++)
            {
                min_freq = arr_base_freq[i];
                max_freq = arr_base_freq[i + 1];

                if (min_freq <= freq && max_freq > freq)
                {
                    r_idx = i;
                    break;
                }
            }

            ag_val = -1;
            if (r_idx != -1)
            {
                double left_target = arr_target[r_idx];
                double right_target = arr_target[r_idx + 1];

                double slope = (right_target - left_target) / (max_freq - min_freq);
                ag_val = left_target + slope * (freq - min_freq);
            }


            return freq;
        }

        /// <summary>
        /// Fits one channel (0-based ch_num) at 65 dB input by bisecting its low- and high-level
        /// gains together until the output at freq meets ag_val + 65. If any of that channel's four
        /// WDRC parameters is missing, nothing changes.
        /// </summary>
        private void jh_auto_wdrc_v4(double freq, double ag_val, int ch_num)
        {
            // now the freq is translated to the centre freq
            // parameter ag_val all 

            long lgain_val, hgain_val, lthres_val, hthres_val;
            lgain_val = hgain_val = lthres_val = hthres_val = 0;
            int start_lgain, end_lgain, start_hgain, end_hgain, start_lthre, end_lthre, start_hthre, end_hthre;
            start_lgain = start_hgain = start_lthre = start_hthre = 0;
            end_lgain = end_hgain = end_lthre = end_hthre = 0;
            int exit_flag = 0;

            string param_name_lg = "X_WDRC_LowLevelGain[" + ch_num.ToString() + "]";
            string param_name_hg = "X_WDRC_HighLevelGain[" + ch_num.ToString() + "]";
            string param_name_ht = "X_WDRC_HighLevelThreshold[" + ch_num.ToString() + "]";
            string param_name_lt = "X_WDRC_LowLevelThreshold[" + ch_num.ToString() + "]";
            SDLib.IParameter param_hg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_hg);
            SDLib.IParameter param_lg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lg);
            SDLib.IParameter param_ht = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_ht);
            SDLib.IParameter param_lt = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lt);

            if (param_hg == null || param_lg == null || param_ht == null || param_lt == null)
            {
                return;
            }

            int inputlevel = 65;

            this.jh_bi_autofit_hl_ll_gain(param_lg, param_hg, ag_val + inputlevel, freq);

        }

        /// <summary>
        /// Lowers the channel's high-level gain one raw step at a time from its current value while
        /// the output at freq for 80 dB input is at or above ag_val + 80. It stops when the output
        /// falls below target, when the low-level gain label drops under the high-level one, when
        /// the threshold span collapses or k reaches 4, or when check_frgraph fails. Then it
        /// restores last_gain, the last value that passed every check.
        /// </summary>
        private void jh_auto_wdrc_hlgain_v4(double freq, double ag_val, int ch_num)
        {
            // 对于20dB以上的数据部分 只要当前 ag_val 经过时 比 曲线抬高
            // 寻找上一个 绿线下的曲线数据下降 
            // check 高电平的wdrc subtree
            List<int> lth_save = new List<int>();
            List<int> hth_save = new List<int>();

            long lgain_val, hgain_val, lthres_val, hthres_val;
            lgain_val = hgain_val = lthres_val = hthres_val = 0;
            int start_lgain, end_lgain, start_hgain, end_hgain, start_lthre, end_lthre, start_hthre, end_hthre;
            start_lgain = start_hgain = start_lthre = start_hthre = 0;
            end_lgain = end_hgain = end_lthre = end_hthre = 0;
            int exit_flag = 0;

            string param_name_lg = "X_WDRC_LowLevelGain[" + ch_num.ToString() + "]";
            string param_name_hg = "X_WDRC_HighLevelGain[" + ch_num.ToString() + "]";
            string param_name_ht = "X_WDRC_HighLevelThreshold[" + ch_num.ToString() + "]";
            string param_name_lt = "X_WDRC_LowLevelThreshold[" + ch_num.ToString() + "]";
            SDLib.IParameter param_hg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_hg);
            SDLib.IParameter param_lg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lg);
            SDLib.IParameter param_ht = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_ht);
            SDLib.IParameter param_lt = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lt);

            if (param_hg == null || param_lg == null || param_ht == null || param_lt == null)
            {
                return;
            }


            //get current gain and threshold values 
            double hgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_hg));
            double lgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lg));
            double hthre_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_ht));
            double lthre_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lt));


            //限制量程
            //最大值即为目前值

            start_hgain = param_hg.Min;
            end_hgain = param_hg.Max;
            start_lgain = param_lg.Min;
            end_lgain = param_lg.Max;

            int inputlevel = 80;

            long last_gain = param_hg.Value;
            double actual_dis;
            actual_dis = hthre_val_db - lthre_val_db;
            int start_gain = (int)last_gain;

            // The first pass sets the gain to its current value, so the first real decrease
            // happens on the second pass; the loop ends at raw value 0.
            for (int i = start_gain; i >= 0; i--)
            {
                last_gain = param_hg.Value;
                bool over_target = this.is_exceed_targetline(inputlevel, freq, ag_val);
                if (!over_target)
                {
                    break;
                }

                param_hg.Value = i;
                Trace.WriteLine("L2924:" + i.ToString());

                lgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lg));
                hgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_hg));

                if (lgain_val_db < hgain_val_db)
                    break;
                //计算差值，差值最小取值
                if (actual_dis + hgain_val_db - lgain_val_db < 0.001d)
                {
                    break;
                }
                double k = actual_dis / (actual_dis + hgain_val_db - lgain_val_db);
                if (k >= 4)
                {
                    break;
                }
                //检测参数是否合理
                int check_ok = this.check_frgraph(mem_idx: Lanvotia.MyConfig.current_memidx);

                if (check_ok < 0)
                    break;
            }
            param_hg.Value = (int)last_gain;
            Trace.WriteLine(" CH_NUM: " + ch_num.ToString() + ",USE " + last_gain.ToString());



        }
        /// <summary>
        /// Counterpart of jh_auto_wdrc_hlgain_v4 for the low-level gain at 50 dB input. The
        /// low-level gain steps down while the output is at or above ag_val + 50, under the same
        /// stop checks, and the last value that passed them is restored.
        /// </summary>
        private void jh_auto_wdrc_llgain_v4(double freq, double ag_val, int ch_num)
        {
            // 对于20dB以上的数据部分 只要当前 ag_val 经过时 比 曲线抬高
            // 寻找上一个 绿线下的曲线数据下降 
            List<int> lth_save = new List<int>();
            List<int> hth_save = new List<int>();

            long lgain_val, hgain_val, lthres_val, hthres_val;
            lgain_val = hgain_val = lthres_val = hthres_val = 0;
            int start_lgain, end_lgain, start_hgain, end_hgain, start_lthre, end_lthre, start_hthre, end_hthre;
            start_lgain = start_hgain = start_lthre = start_hthre = 0;
            end_lgain = end_hgain = end_lthre = end_hthre = 0;
            int exit_flag = 0;

            string param_name_lg = "X_WDRC_LowLevelGain[" + ch_num.ToString() + "]";
            string param_name_hg = "X_WDRC_HighLevelGain[" + ch_num.ToString() + "]";
            string param_name_ht = "X_WDRC_HighLevelThreshold[" + ch_num.ToString() + "]";
            string param_name_lt = "X_WDRC_LowLevelThreshold[" + ch_num.ToString() + "]";
            SDLib.IParameter param_hg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_hg);
            SDLib.IParameter param_lg = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lg);
            SDLib.IParameter param_ht = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_ht);
            SDLib.IParameter param_lt = get_parameter_ha(Lanvotia.MyConfig.current_memidx, param_name_lt);

            if (param_hg == null || param_lg == null || param_ht == null || param_lt == null)
            {
                return;
            }


            //get current gain and threshold values 
            double hgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_hg));
            double lgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lg));
            double hthre_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_ht));
            double lthre_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lt));


            //限制量程
            //最大值即为目前值

            start_hgain = param_hg.Min;
            end_hgain = param_hg.Max;
            start_lgain = param_lg.Min;
            end_lgain = param_lg.Max;

            int inputlevel = 50;

            long last_gain = param_lg.Value;
            double actual_dis;
            actual_dis = hthre_val_db - lthre_val_db;
            int start_gain = (int)last_gain;

            for (int i = start_gain; i >= 0; i--)
            {
                last_gain = param_lg.Value;
                bool over_target = this.is_exceed_targetline(inputlevel, freq, ag_val);
                if (!over_target)
                {
                    break;
                }

                param_lg.Value = i;
                lgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_lg));
                hgain_val_db = Convert.ToDouble(MyConfig.get_paramlabel(param_hg));

                if (lgain_val_db < hgain_val_db)
                    break;
                //计算差值，差值最小取值
                if (actual_dis + hgain_val_db - lgain_val_db < 0.001d)
                {
                    break;
                }
                double k = actual_dis / (actual_dis + hgain_val_db - lgain_val_db);
                if (k >= 4)
                {
                    break;
                }
                //检测参数是否合理
                int check_ok = this.check_frgraph(mem_idx: Lanvotia.MyConfig.current_memidx);

                if (check_ok < 0)
                    break;
            }
            param_lg.Value = (int)last_gain;
            Trace.WriteLine(" CH_NUM: " + ch_num.ToString() + ",LLGAIN USE " + last_gain.ToString());



        }


        /// <summary>
        /// True when the graph output at tmp_freq for this input is at or above ag_val +
        /// inputlevel. With ag_val 20 and input 80, an output of 101 gives delta -1 and true; an
        /// output of 99 gives false.
        /// </summary>
        public bool is_exceed_targetline(int inputlevel, double tmp_freq, double ag_val)
        {
            double dbout = 0;
            double delta = 0;
            dbout = this.calc_graph_output(MyConfig.current_memidx, inputlevel, tmp_freq);
            delta = ag_val + inputlevel - dbout;
            if (delta > 0)
                return false;
            else
                return true;

        }

        /// <summary>
        /// Reads the 48 EQ and 16 WDRC crossover frequencies of the current memory from their
        /// labels, parsed as integers; a label that is not an integer throws. A missing EQ
        /// parameter keeps its earlier value, while a missing WDRC parameter becomes 0, the blank
        /// marker jh_auto_wdrc_v3 skips.
        /// </summary>
        private void cache_crossover_freqs()
        {
            int cur_memidx = MyConfig.current_memidx;
            for (int i = 0; i < 48; i++)
            {
                string param_name = "X_EQ_CrossoverFrequency[" + i.ToString() + "]";
                SDLib.IParameter param = this.get_parameter_ha(cur_memidx, param_name);
                if (param == null)
                    continue;
                string label = MyConfig.get_paramlabel(param);
                int freq;

                freq = Convert.ToInt32(label);

                arr_eqfreqs[i] = freq;

            }
            for (int i = 0; i < 16; i++)
            {
                arr_wdrcfreqs[i] = 0;
                string param_name = "X_WDRC_CrossoverFrequency[" + i.ToString() + "]";

                SDLib.IParameter param = this.get_parameter_ha(cur_memidx, param_name);
                if (param == null)
                    continue;
                string label = MyConfig.get_paramlabel(param);
                int freq;

                freq = Convert.ToInt32(label);

                arr_wdrcfreqs[i] = freq;
            }
        }
        /// <summary>
        /// Asks the frequency-response graph for one point: the output in dB at freq for an input
        /// of level dB. The fitting searches call it right after setting a parameter value and
        /// compare the result with the target plus the level.
        /// </summary>
        public double calc_graph_output(int mem_idx, int level, double freq)
        {
            SDLib.GraphId gid = SDLib.GraphId.Fr;

            double[] frequencies = new double[1];

            double[] resultGain = null;
            frequencies[0] = freq;

            resultGain = my_pm.GetGraphData(gid, frequencies, 1, level);
            return resultGain[0];
        }

        /// <summary>
        /// Same steps as autofit_fig6, with progress text reported before each stage and after each
        /// channel. It contains no await, so the whole fit runs on the calling thread before the
        /// returned task completes.
        /// </summary>
        public async Task autofit_fig6_async(IProgress<string> progressHandler = null)
        {
            /*
            1. calc target array
            2. load memory
            3. active memory
            4. easywide gain
            5. easyframe gain
            6. wdrc gain check until success
                6.1 basic setting
                6.2 find the matrix position with the maximal
             * */

            int inputlevel = 65;

            Fig6 prescription = new Fig6();

            //混合访问还是只访问某个耳朵的数据 前者其实意义更大 可以互相影响
            //两个设备间使用同一个 fig6 无法运行自动化适配，每次启动都会导致数值的刷新
            prescription.calc_target_array(this.arr_ag_acs);

            this.high_target = prescription.high_target;
            this.mid_target = prescription.mid_target;
            this.low_target = prescription.low_target;

            double[] arr_target_db = this.mid_target;

            progressHandler?.Report("步骤1...");

            this.jh_auto_widebandgain("X_LIM_TargetGain_dB", 2000, arr_target_db[8], inputlevel);


            progressHandler?.Report("步骤2...");
            //畸retry wdrc param
            for (int rep = 0; rep < 3; rep++)
            {
                inputlevel = 65;
                // param name 0---15  ; total 16 channels
                for (int ch = 1; ch <= this.total_channels; ch++)
                {
                    int centre_freq = 0;
                    double centre_ag = -1;
                    this.nearest_freq(inputlevel, ch, out centre_freq, out centre_ag);
                    this.jh_auto_wdrc_v4(centre_freq, centre_ag, ch - 1);
                    progressHandler?.Report("检查增益,频率=" + centre_freq.ToString());
                }
            }

            progressHandler?.Report("步骤3...");
            inputlevel = 80;
            for (int ch = 1; ch <= this.total_channels; ch++)
            {
                int centre_freq = 0;
                double centre_ag = -1;
                this.nearest_freq(inputlevel, ch, out centre_freq, out centre_ag);
                this.jh_auto_wdrc_hlgain_v4(centre_freq, centre_ag, ch - 1);

                progressHandler?.Report("检查增益,频率=" + centre_freq.ToString());
            }

            progressHandler?.Report("步骤4...");
            inputlevel = 50;
            for (int ch = 1; ch <= this.total_channels; ch++)
            {
                int centre_freq = 0;
                double centre_ag = -1;
                this.nearest_freq(inputlevel, ch, out centre_freq, out centre_ag);
                this.jh_auto_wdrc_llgain_v4(centre_freq, centre_ag, ch - 1);

                progressHandler?.Report("检查增益,频率=" + centre_freq.ToString());
            }
        }


    }
}
