delete cache
