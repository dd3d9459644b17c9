print("TorreRa client starting")
