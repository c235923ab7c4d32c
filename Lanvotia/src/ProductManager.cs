using System.Threading.Tasks;
using SDLib;

namespace SoundDesigner.Samples
{
    /// <summary>
    /// Fixed settings for reaching the hearing aids.
    /// </summary>
    public static class Constants
    {
        /// <summary>The programmer interface the ports are opened through.</summary>
        public const string Programmer = "USB programmer";
    }

    /// <summary>
    /// One product from a library file and the hearing aid on one port: parameters, reads and writes,
    /// manufacturer data, tones and response graphs.
    /// </summary>
    public class ProductManager
    {
        public enum ReadWriteMode { NVM, RAM }

        public string pd_desc = "";
        public int pd_libid;
        public int pd_prodid;

        private Product product;
        private string programmer;
        private CommunicationPort? port;
        private IManufacturing manufacturing;

        /// <summary>
        /// Loads the library file and makes its product. The library holds one product, so
        /// product_idx and progress are not used.
        /// </summary>
        public void Initialize(string libfile, int product_idx, object progress, string programmer)
        {
            ProductLibrary lib = ProductLibrary.Load(libfile);
            product = new Product(lib);
            pd_desc = lib.Description;
            pd_libid = lib.LibraryId;
            pd_prodid = lib.ProductId;
            this.programmer = programmer;
        }

        /// <summary>The product loaded by Initialize.</summary>
        public IProduct getProduct()
        {
            return product;
        }

        /// <summary>True while the device on the opened port is initialised.</summary>
        public bool IsConnected
        {
            get { return port != null && Device.On(port.Value).Initialized; }
        }

        /// <summary>Opens the port through the programmer; false when no device answers.</summary>
        public bool open_port(CommunicationPort ear)
        {
            port = ear;
            return Device.On(ear).Open(programmer);
        }

        /// <summary>The chip on the port, or null when it is not open.</summary>
        public string which_chip(CommunicationPort ear)
        {
            return Device.On(ear).WhichChip();
        }

        /// <summary>Initialises the device for the product; false when it does not fit.</summary>
        public bool init_device(CommunicationPort ear)
        {
            return Device.On(ear).Initialize(product);
        }

        /// <summary>Closes the opened port and drops the product.</summary>
        public void CloseProduct()
        {
            if (port != null)
                Device.On(port.Value).Close();
            port = null;
            product = null;
            manufacturing = null;
        }

        /// <summary>Loads memory mem of the product from the device's NVM or RAM.</summary>
        public Task ReadParametersAsync(CommunicationPort ear, int mem, ReadWriteMode mode, object progress)
        {
            return Task.Run(() => Device.On(ear).Read(product, mem, mode == ReadWriteMode.NVM));
        }

        /// <summary>Writes memory mem of the product to the device's RAM, or burns it to NVM.</summary>
        public Task WriteParametersAsync(CommunicationPort ear, int mem, ReadWriteMode mode, object progress)
        {
            return Task.Run(() => Device.On(ear).Write(product, mem, mode == ReadWriteMode.NVM));
        }

        /// <summary>The parameters of memory mem; -2 is the system memory.</summary>
        public IParameterList get_ParameterList(int mem)
        {
            return product.Parameters(mem);
        }

        /// <summary>A parameter of the current memory, or null.</summary>
        public IParameter FindParameter(string name)
        {
            return product.Memories[product.CurrentMemory].Find(name);
        }

        /// <summary>A parameter of the system memory, or null.</summary>
        public IParameter FindSysparameter(string name)
        {
            return product.Parameters(-2).Find(name);
        }

        /// <summary>Takes the manufacturing access of the device on the port.</summary>
        public void init_manufacturing(CommunicationPort ear)
        {
            manufacturing = Device.On(ear);
        }

        /// <summary>The manufacturing access taken by init_manufacturing, or null.</summary>
        public IManufacturing getManufacturing()
        {
            return manufacturing;
        }

        /// <summary>The response graph of the current memory at an input level.</summary>
        public double[] GetGraphData(GraphId id, double[] freqs, int n, double level)
        {
            return product.GetGraphData(id, freqs, n, level);
        }
    }
}
